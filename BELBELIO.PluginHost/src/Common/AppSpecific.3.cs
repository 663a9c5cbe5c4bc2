/*
 * Declares an empty internal class named AppSpecific that has no members.
 */
namespace BELBELIO.Common
{
    class AppSpecific
    {
    }
}
