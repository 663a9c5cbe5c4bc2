/*
 * Declares an empty internal class named AppSpecific in the BELBELIO.Common namespace.
 */
namespace BELBELIO.Common
{
    internal class AppSpecific
    {
    }
}
