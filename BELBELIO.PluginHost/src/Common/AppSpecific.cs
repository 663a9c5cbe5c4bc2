/*
 * Declares an empty internal class with no members.
 */
namespace BELBELIO.Common
{
    internal class AppSpecific { }
}
