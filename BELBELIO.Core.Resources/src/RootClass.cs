using System.Reflection;

namespace BELBELIO.Core.Resources;

internal static class RootClass
{
    /// <summary>
    /// Returns the executing assembly's simple name, or an empty string when it has none.
    /// </summary>
    public static string Namespace()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var assemblyName = assembly.GetName();
        var defaultNamespace = assemblyName.Name ?? "";
        return defaultNamespace;
    }
} 
