/*
 * Cancellable async contract to verify or repair automatic start, each returning an
 * AutoStartCheck.
 */
namespace RalviTia.Tray;

internal interface IAutoStartController
{
    Task<AutoStartCheck> VerifyAsync(CancellationToken token);
    Task<AutoStartCheck> RepairAsync(CancellationToken token);
}
