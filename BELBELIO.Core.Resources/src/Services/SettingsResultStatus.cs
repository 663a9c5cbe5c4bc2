/*
 * Result codes for an operation on settings.
 */
namespace BELBELIO.Core.Resources.Services;

public enum SettingsResultStatus
{
    Success,
    Missing,
    Invalid,
    Failed
}
