/*
 * Checks a Velopack web feed for a newer launcher release, downloads it and applies it with a
 * restart, all through one UpdateManager built in the constructor. The found update and the
 * downloaded version are shared state, read and written only while holding the single-slot
 * semaphore. DownloadPendingUpdateAsync runs a check when nothing is pending, and
 * DownloadAndApplyAsync downloads before applying; each releases the semaphore before calling the
 * other, since SemaphoreSlim is not reentrant and a nested wait would block forever. Failures come
 * back as results with a message, while cancellation is rethrown.
 */
using Microsoft.Extensions.Logging;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace ElviVio.Launcher.Updater;

public sealed class VelopackUpdateService : IUpdateService
{
	/// <summary>
	/// Bounds only the wait for the feed check; the Velopack call itself gets no token, so the
	/// timeout ends the wait rather than the request.
	/// </summary>
	private static readonly TimeSpan VelopackCheckTimeout = TimeSpan.FromSeconds(15);

	private readonly ILogger<VelopackUpdateService> _logger;
	private readonly string _currentVersion;
	private readonly UpdateManager _updateManager;
	/// <summary>
	/// Set by a check that reached the feed: the found update, or null when the feed had nothing
	/// newer.
	/// </summary>
	private UpdateInfo? _pendingUpdate;
	/// <summary>
	/// Version string of the pending update once its download finished; cleared when a check finds
	/// no update or a different version.
	/// </summary>
	private string? _downloadedVersion;
	/// <summary>
	/// Single-slot gate guarding the two fields above; each method holds it only for its own
	/// section, never across a call to another method.
	/// </summary>
	private readonly SemaphoreSlim _gate = new(1, 1);

	public VelopackUpdateService(ILogger<VelopackUpdateService> logger, string currentVersion, UpdateServiceOptions options)
	{
		ArgumentNullException.ThrowIfNull(options);
		if (string.IsNullOrWhiteSpace(options.UpdateFeedUrl))
			throw new ArgumentException("UpdateFeedUrl is required for VelopackUpdateService.", nameof(options));

		_logger = logger;
		_currentVersion = NormalizeVersion(currentVersion);

		var feedUrl = options.UpdateFeedUrl.Trim();
		if (!Uri.TryCreate(feedUrl, UriKind.Absolute, out var feedUri) ||
			(feedUri.Scheme != Uri.UriSchemeHttps && (!feedUri.IsLoopback || feedUri.Scheme != Uri.UriSchemeHttp)))
		{
			throw new ArgumentException(
				"UpdateFeedUrl must be an absolute HTTPS URL (or HTTP localhost for local testing).",
				nameof(options));
		}

		// A blank channel falls back to stable, the same default the options class sets.
		var channel = string.IsNullOrWhiteSpace(options.UpdateChannel) ? "stable" : options.UpdateChannel.Trim();

		var source = new SimpleWebSource(feedUrl);
		var updateOptions = new UpdateOptions
		{
			ExplicitChannel = channel,
		};
		_updateManager = new UpdateManager(source, updateOptions);
	}

	public async Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken)
	{
		await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			// An app run outside a Velopack install reports no update instead of contacting the
			// feed.
			if (!_updateManager.IsInstalled)
			{
				_logger.LogInformation(
					"Update check skipped (app not installed via Velopack). Version={Version}",
					_currentVersion);

				return new UpdateCheckResult(
					UpdateAvailable: false,
					CurrentVersion: _currentVersion,
					AvailableVersion: null,
					Mandatory: false,
					Message: "Автообновление доступно только после установки через Velopack Setup.");
			}

			UpdateInfo? update;
			try
			{
				using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
				timeoutCts.CancelAfter(VelopackCheckTimeout);

				// The wait ends when the timeout or the caller's token cancels; a result that has
				// arrived is kept even if the timeout fires just after it, unless the caller cancelled.
				update = await _updateManager.CheckForUpdatesAsync().WaitAsync(timeoutCts.Token).ConfigureAwait(false);
				cancellationToken.ThrowIfCancellationRequested();
			}
			catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
			{
				_logger.LogWarning("Update check timed out");
				return new UpdateCheckResult(
					UpdateAvailable: false,
					CurrentVersion: _currentVersion,
					AvailableVersion: null,
					Mandatory: false,
					Message: "Сервер обновлений не ответил вовремя.");
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				_logger.LogWarning(ex, "Update check failed");
				return new UpdateCheckResult(
					UpdateAvailable: false,
					CurrentVersion: _currentVersion,
					AvailableVersion: null,
					Mandatory: false,
					Message: "Не удалось проверить обновления на сервере.");
			}

			if (update is null)
			{
				// Clearing both fields keeps a later download from fetching an update the feed no
				// longer offers.
				_pendingUpdate = null;
				_downloadedVersion = null;
				return new UpdateCheckResult(
					UpdateAvailable: false,
					CurrentVersion: _currentVersion,
					AvailableVersion: null,
					Mandatory: false,
					Message: "Установлена актуальная версия.");
			}

			var availableVersion = update.TargetFullRelease.Version.ToString();
			var previousPendingVersion = _pendingUpdate?.TargetFullRelease.Version.ToString();
			_pendingUpdate = update;

			// A newly found version invalidates the download marker, while finding the same
			// version keeps it: with 1.3.0 downloaded, a check that finds 1.3.0 again reports it
			// as downloaded, but one that finds 1.4.0 clears the marker.
			if (!string.Equals(previousPendingVersion, availableVersion, StringComparison.Ordinal))
				_downloadedVersion = null;

			_logger.LogInformation(
				"Update available. Current={Current} Available={Available}",
				_currentVersion,
				availableVersion);

			var downloaded = string.Equals(_downloadedVersion, availableVersion, StringComparison.Ordinal);

			return new UpdateCheckResult(
				UpdateAvailable: true,
				CurrentVersion: _currentVersion,
				AvailableVersion: availableVersion,
				Mandatory: false,
				Message: downloaded
					? $"Версия {availableVersion} скачана. Можно обновить и перезапустить."
					: $"Доступна версия {availableVersion}. Можно обновить и перезапустить.");
		}
		finally
		{
			_gate.Release();
		}
	}

	public async Task<UpdateApplyResult> DownloadPendingUpdateAsync(CancellationToken cancellationToken, IProgress<int>? progress = null)
	{
		// Snapshots the shared fields and releases the gate before any check, because
		// CheckForUpdatesAsync takes the same gate.
		await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
		string? alreadyDownloadedVersion;
		UpdateInfo? update;
		try
		{
			update = _pendingUpdate;
			alreadyDownloadedVersion = _downloadedVersion;
		}
		finally
		{
			_gate.Release();
		}

		if (update is null)
		{
			var check = await CheckForUpdatesAsync(cancellationToken).ConfigureAwait(false);
			if (!check.UpdateAvailable)
			{
				progress?.Report(100);
				return new UpdateApplyResult(false, check.Message ?? "Обновлений нет.");
			}
		}

		// The pending update is re-read under the gate, since the check above or another caller
		// may have replaced it.
		await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			update = _pendingUpdate;
			if (update is null)
				return new UpdateApplyResult(false, "Нет обновления для скачивания.");

			var version = update.TargetFullRelease.Version.ToString();
			// A matching downloaded version skips the network and reports success at 100 percent.
			if (string.Equals(_downloadedVersion, version, StringComparison.Ordinal) ||
				string.Equals(alreadyDownloadedVersion, version, StringComparison.Ordinal))
			{
				_downloadedVersion = version;
				progress?.Report(100);
				return new UpdateApplyResult(true, "Обновление уже скачано и готово к установке.");
			}

			try
			{
				progress?.Report(0);
				// The gate stays held through the download, so a concurrent check or download
				// waits instead of replacing the pending update mid-transfer; Velopack percentages
				// are clamped into 0..100 before being passed on.
				await _updateManager.DownloadUpdatesAsync(
					update,
					percent => progress?.Report(Math.Clamp(percent, 0, 100)),
					cancellationToken).ConfigureAwait(false);

				_downloadedVersion = version;
				progress?.Report(100);
				_logger.LogInformation("Update downloaded. Version={Version}", version);
				return new UpdateApplyResult(true, $"Обновление {version} скачано. Перезапустите, чтобы применить.");
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				_logger.LogWarning(ex, "Update download failed");
				return new UpdateApplyResult(
					Success: false,
					Message: "Не удалось скачать обновление.");
			}
		}
		finally
		{
			_gate.Release();
		}
	}

	public async Task<UpdateApplyResult> DownloadAndApplyAsync(CancellationToken cancellationToken, IProgress<int>? progress = null)
	{
		// Throws at once on a cancelled token, before the install check, which does not look at
		// the token.
		cancellationToken.ThrowIfCancellationRequested();

		if (!_updateManager.IsInstalled)
			return new UpdateApplyResult(false, "Установка обновлений доступна только после установки через Velopack Setup.");

		// Reuses the download path, which also runs a check when nothing is pending; any
		// unsuccessful result is passed back unchanged.
		var downloadResult = await DownloadPendingUpdateAsync(cancellationToken, progress).ConfigureAwait(false);
		if (!downloadResult.Success)
			return downloadResult;

		// Reads the pending update that the download just worked on; the gate is released again
		// before applying.
		await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
		UpdateInfo? update;
		try
		{
			update = _pendingUpdate;
		}
		finally
		{
			_gate.Release();
		}

		if (update is null)
			return new UpdateApplyResult(false, "Нет обновления для установки.");

		try
		{
			_logger.LogInformation("Applying update and restarting. Version={Version}", update.TargetFullRelease.Version);
			// Success is returned only if this call returns without throwing; any exception is
			// logged as an error and becomes a failure result.
			_updateManager.ApplyUpdatesAndRestart(update);
			return new UpdateApplyResult(true, "Применение обновления…");
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to apply update");

			return new UpdateApplyResult(
				Success: false,
				Message: "Не удалось применить обновление.");
		}
	}

	private static string NormalizeVersion(string? version)
	{
		if (string.IsNullOrWhiteSpace(version))
			return "0.1.0";

		var parts = version.Split('.', StringSplitOptions.RemoveEmptyEntries);
		if (parts.Length == 4 && parts[3] == "0")
			return string.Join('.', parts[0], parts[1], parts[2]);

		return version;
	}

}
