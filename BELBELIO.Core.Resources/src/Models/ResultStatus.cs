/*
 * Outcome codes with fixed numbers, from Success at 0 to Failed at 4.
 */
namespace BELBELIO.Core.Resources.Models
{
    public enum ResultStatus
    {
        Success = 0,
        PartialSuccess = 1,
        Missing = 2,
        Invalid = 3,
        Failed = 4,
    }
}
