/*
 * Pairing outcomes, where Aborted, BtSearchFailed and UserError alias UserCancelled, BtFailure and
 * CodeError.
 */
namespace SystemMigration.Analytics;

public enum PairingResult
{
    Unknown,
    Success,
    Timeout,
    BtFailure,
    CodeError,
    WifiFailure,
    UserCancelled,
    Failure,
    Aborted = UserCancelled,
    BtSearchFailed = BtFailure,
    UserError = CodeError
}
