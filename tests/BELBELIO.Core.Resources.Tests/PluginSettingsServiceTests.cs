/*
 * Checks that PluginSettingsService keeps settings as one JSON object per project in a Settings
 * folder under a given root. A test loads the object with GetSettings, edits it with Set and
 * Remove, and writes it with Save. A second service on the same root then reads the file back.
 * Absent keys are reported as Missing and blank keys as Invalid.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using BELBELIO.Core.Resources.Models;
using BELBELIO.Core.Resources.Services;
using Xunit;

namespace BELBELIO.Core.Resources.Tests;

public sealed class PluginSettingsServiceTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own empty directory, which
    /// Dispose removes with everything in it.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("belbelio-settings-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// Each call builds a separate service on the same root, so whatever a second service reads has
    /// come through the file.
    /// </summary>
    private PluginSettingsService NewService() =>
        new(Assembly.GetExecutingAssembly(), "Host Project", root);

    private JsonObject Load(PluginSettingsService service)
    {
        var read = service.GetSettings();
        Assert.Equal(ResultStatus.Success, read.Status);
        return read.Data;
    }

    [Fact]
    public void Settings_saved_by_one_service_are_read_back_by_a_new_one()
    {
        // As MainTabView stores tab order and names, and the window hotkey page its hotkey.
        var writer = NewService();
        var settings = Load(writer);
        writer.Set(settings, "PluginTabOrder", new List<string> { "Tools", "Tools/B.dll", "A.dll" });
        writer.Set(settings, "PluginTabNames", new Dictionary<string, string> { ["A.dll"] = "Alpha" });
        writer.Set(settings, "MainFormHotkey", "Ctrl+Shift+H");
        Assert.Equal(ResultStatus.Success, writer.Save(settings).Status);

        var reader = NewService();
        var saved = Load(reader);
        // The list comes back in the order it was saved.
        Assert.Equal(["Tools", "Tools/B.dll", "A.dll"], reader.Get<List<string>>(saved, "PluginTabOrder").Data);
        Assert.Equal("Alpha", reader.Get<Dictionary<string, string>>(saved, "PluginTabNames").Data["A.dll"]);
        Assert.Equal("Ctrl+Shift+H", reader.Get<string>(saved, "MainFormHotkey").Data);
        // The file name is the project name given to the service, plus .json.
        Assert.True(File.Exists(Path.Combine(root, "Settings", "Host Project.json")));
    }

    [Fact]
    public void A_missing_file_is_created_empty()
    {
        var settings = Load(NewService());

        Assert.Empty(settings);
        // GetSettings writes an empty object when no file exists yet.
        Assert.Equal("{}", File.ReadAllText(Path.Combine(root, "Settings", "Host Project.json")));
    }

    [Fact]
    public void Absent_removed_and_blank_keys_are_reported()
    {
        var service = NewService();
        var settings = Load(service);

        // Missing rather than a default false, even for a value type.
        Assert.Equal(ResultStatus.Missing, service.Get<bool>(settings, "MainFormHotkeyEnabled").Status);

        service.Set(settings, "MainFormHotkey", "Ctrl+Alt+K");
        Assert.Equal(ResultStatus.Success, service.Remove(settings, "MainFormHotkey").Status);
        Assert.Equal(ResultStatus.Missing, service.Get<string>(settings, "MainFormHotkey").Status);
        Assert.Equal(ResultStatus.Missing, service.Remove(settings, "MainFormHotkey").Status);
        service.Save(settings);
        var reader = NewService();
        // The removal survives Save and a fresh load.
        Assert.Equal(ResultStatus.Missing, reader.Get<string>(Load(reader), "MainFormHotkey").Status);

        Assert.Equal(ResultStatus.Invalid, service.Get<string>(settings, " ").Status);
        Assert.Equal(ResultStatus.Invalid, service.Set(settings, "", "value").Status);
        Assert.Equal(ResultStatus.Invalid, service.Remove(settings, " ").Status);
        // The rejected calls added nothing to the object.
        Assert.Empty(settings);
    }
}
