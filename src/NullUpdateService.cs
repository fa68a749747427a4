/*
 * Serves as the updater when no feed URL is configured: every method completes synchronously with
 * a negative result and a message naming the missing setting, and the cancellation token is never
 * read.
 */
using Microsoft.Extensions.Logging;

namespace ElviVio.Launcher.Updater;

public sealed class NullUpdateService : IUpdateService
{
	private readonly ILogger<NullUpdateService> _logger;
	private readonly string _currentVersion;

	public NullUpdateService(ILogger<NullUpdateService> logger, string currentVersion)
	{
		_logger = logger;
		_currentVersion = currentVersion;
	}

	public Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken)
	{
		_logger.LogInformation("Update check skipped (feed not configured). Version={Version}", _currentVersion);
		return Task.FromResult(
			new UpdateCheckResult(
				UpdateAvailable: false,
				CurrentVersion: _currentVersion,
				AvailableVersion: null,
				Mandatory: false,
				Message: "Автообновление выключено: не задан UpdateFeedUrl."));
	}

	public Task<UpdateApplyResult> DownloadPendingUpdateAsync(CancellationToken cancellationToken, IProgress<int>? progress = null)
	{
		// Reporting 100 lets a progress display finish even though nothing is downloaded.
		progress?.Report(100);
		return Task.FromResult(new UpdateApplyResult(false, "Скачивание обновлений недоступно: не задан UpdateFeedUrl."));
	}

	public Task<UpdateApplyResult> DownloadAndApplyAsync(CancellationToken cancellationToken, IProgress<int>? progress = null)
	{
		progress?.Report(100);
		return Task.FromResult(new UpdateApplyResult(false, "Установка обновлений недоступна: не задан UpdateFeedUrl."));
	}
}
