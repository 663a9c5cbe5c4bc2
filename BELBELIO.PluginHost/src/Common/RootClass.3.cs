/*
 * Returns the executing assembly's simple name, or an empty string when that name is null.
 */
using System.Reflection;

namespace BELBELIO.Common;

static class RootClass
{

    public static string Namespace()
    {
        return Assembly.GetExecutingAssembly().GetName().Name ?? "";
    }

}
