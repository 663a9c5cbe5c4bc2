/*
 * Returns the simple name of the assembly holding this code, or an empty string when that name is
 * null.
 */
using System.Reflection;

namespace BELBELIO.Core.Resources;

internal static class RootClass
{
    public static string Namespace()
    {
        return Assembly.GetExecutingAssembly().GetName().Name ?? "";
    }
} 
