/*
 * Checks ObjectStore, a shared registry from keys to objects, as plugins use it. Keys match
 * regardless of case, and values come back as the same instances. Bad input is reported through
 * ResultStatus. The store is static, so each test keeps to its own key prefix.
 */
using BELBELIO.Core.Resources.Common;
using BELBELIO.Core.Resources.Models;
using Xunit;

namespace BELBELIO.Core.Resources.Tests;

public class ObjectStoreTests
{
    [Fact]
    public void Objects_stored_under_several_keys_read_back_as_a_plugin_registers_itself()
    {
        var first = new object();
        var second = new List<string> { "tab" };

        // PluginBase.Initialize: a free name is Missing, then the plugin is stored under it.
        Assert.Equal(ResultStatus.Missing, ObjectStore.Get("StoreJob.First").Status);
        Assert.Equal(ResultStatus.Success, ObjectStore.Set("StoreJob.First", first).Status);
        Assert.Equal(ResultStatus.Success, ObjectStore.Set("StoreJob.Second", second).Status);

        // Assert.Same proves the store hands back the stored instance itself.
        Assert.Same(first, ObjectStore.Get("StoreJob.First").Data);
        Assert.Same(second, ObjectStore.Get<List<string>>("StoreJob.Second").Data);
        // A second plugin with the same name finds the name taken, whatever its case.
        Assert.Equal(ResultStatus.Success, ObjectStore.Get("STOREJOB.FIRST").Status);

        // A caller can walk GetAll while the store changes.
        foreach (var entry in ObjectStore.GetAll().Data)
            ObjectStore.Set("StoreJob.Seen." + entry.Key, entry.Value);
        // The lookup uses lowercase: the copy of "StoreJob.First" sits under "StoreJob.Seen." plus
        // that entry's key as GetAll listed it.
        Assert.Same(first, ObjectStore.GetAll().Data["storejob.seen.storejob.first"]);
    }

    [Fact]
    public void Wrong_type_blank_key_null_value_and_removal_are_reported()
    {
        ObjectStore.Set("StoreRules.Text", "value");

        // Asking for the wrong type gives Invalid with no data, while the stored string stays
        // readable as a string.
        var wrongType = ObjectStore.Get<List<string>>("StoreRules.Text");
        Assert.Equal(ResultStatus.Invalid, wrongType.Status);
        Assert.Null(wrongType.Data);
        Assert.Equal("value", ObjectStore.Get<string>("StoreRules.Text").Data);

        Assert.Equal(ResultStatus.Invalid, ObjectStore.Set("", "value").Status);
        // A null value is refused and, as the Exists check shows, never stored.
        Assert.Equal(ResultStatus.Invalid, ObjectStore.Set("StoreRules.Null", null!).Status);
        Assert.Equal(ResultStatus.Missing, ObjectStore.Exists("StoreRules.Null").Status);

        Assert.Equal(ResultStatus.Success, ObjectStore.Remove("StoreRules.Text").Status);
        Assert.Equal(ResultStatus.Missing, ObjectStore.Get("StoreRules.Text").Status);
        // Removing a key that is already gone reports Missing, not Success.
        Assert.Equal(ResultStatus.Missing, ObjectStore.Remove("StoreRules.Text").Status);
    }
}
