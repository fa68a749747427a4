/*
 * Contract for checking, downloading and installing launcher updates; outcomes come back as result
 * records, with optional integer progress reporting.
 */
namespace ElviVio.Launcher.Updater;

public interface IUpdateService
{
	Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken);
	Task<UpdateApplyResult> DownloadPendingUpdateAsync(CancellationToken cancellationToken, IProgress<int>? progress = null);
	Task<UpdateApplyResult> DownloadAndApplyAsync(CancellationToken cancellationToken, IProgress<int>? progress = null);
}
