/*
 * Outcome of ProcessAvailableUpdatePackage; Succeed is first, so it is the enum's default value.
 */
namespace Lorriro.ClientUpdate
{
    public enum UpdateErrorCode
    {
        Succeed,
        ErrUnknown,
        ErrDownloadFailed,
        ErrInstallFailed,
        ErrPreScriptFailed,
        ErrReplaceFailed
    }
}
