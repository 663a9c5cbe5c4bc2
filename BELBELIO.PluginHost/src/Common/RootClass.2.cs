using System.Reflection;

namespace BELBELIO.Common
{
    internal static class RootClass
    {
        /// <summary>
        /// Gets the namespace for this assembly. This should only be used by fork maintainers and is not for client-side use.
        /// </summary>
        public static string Namespace()
        {
            // Falls back to an empty string when the assembly has no name.
            return Assembly.GetExecutingAssembly().GetName().Name ?? "";
        }
    }
}
