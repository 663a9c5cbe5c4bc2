using System.Reflection;

namespace BELBELIO.Common
{
    /// <summary>
    /// Namespace() returns the executing assembly's simple name, or an empty string when the name
    /// is null.
    /// </summary>
    internal static class RootClass
    {
        /// <summary>
        /// Gets the assembly's namespace.
        /// </summary>
        public static string Namespace() => Assembly.GetExecutingAssembly().GetName().Name ?? "";
    }
}
