/*
 * Tests IUpdateService as resolved through AddUpdater, against a FeedServer, a port with no
 * listener, or a socket that never answers. Installed fakes an installed app at 1.0.0 in a temp
 * folder and sets a TestVelopackLocator through VelopackApp, and NotInstalled puts back the
 * platform default locator. Each test resolves its own service, but the locator it sets stays in
 * force for later code in the process. Assertions compare exact result records, reported progress
 * values and feed request counts.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ElviVio.Launcher.Updater.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Velopack;
using Velopack.Locators;
using Xunit;

namespace ElviVio.Launcher.Updater.Tests;

/// <summary>
/// Velopack's locator is process-wide, so every test that sets it runs in this one class, one at a time.
/// </summary>
public sealed class UpdateServiceTests
{
	/// <summary>
	/// A fresh container per call; a null feedUrl passes no options at all, while any other value
	/// goes through UpdateServiceOptions. The default version matches the one Installed registers.
	/// </summary>
	private static IUpdateService Resolve(string? feedUrl, string version = "1.0.0") =>
		new ServiceCollection()
			.AddLogging()
			.AddUpdater(version, feedUrl is null ? null : new UpdateServiceOptions { UpdateFeedUrl = feedUrl })
			.BuildServiceProvider()
			.GetRequiredService<IUpdateService>();

	/// <summary>
	/// Installs the app at 1.0.0 in a fresh folder; its update program only writes its arguments to "started".
	/// </summary>
	private static IUpdateService Installed(string feedUrl, out string root)
	{
		// The root holds the packages folder and the fake update program, and is returned so tests
		// can read the "started" file.
		root = Directory.CreateTempSubdirectory().FullName;
		var updateProgram = Path.Combine(root, "update");
		// A shell script, so these tests need a Unix-like host; it records every argument it gets
		// in root/started.
		File.WriteAllText(updateProgram, $"#!/bin/sh\necho \"$@\" > '{root}/started'\n");
		File.SetUnixFileMode(updateProgram, UnixFileMode.UserRead | UnixFileMode.UserExecute);
		var locator = new TestVelopackLocator("App", "1.0.0", Path.Combine(root, "packages"), root, root, updateProgram);
		// Empty args keep the test runner's own arguments from being read as Velopack hook
		// commands, and Run comes before Resolve so the service is built with this locator in
		// place.
		VelopackApp.Build().SetArgs([]).SetLocator(locator).Run();
		return Resolve(feedUrl);
	}

	private static IUpdateService Installed(string feedUrl) => Installed(feedUrl, out _);

	/// <summary>
	/// Under the platform default locator, the test host is not a Velopack install.
	/// </summary>
	private static void NotInstalled() =>
		VelopackApp.Build().SetArgs([]).SetLocator(VelopackLocator.CreateDefaultForPlatform()).Run();

	private sealed class Recorder : IProgress<int>
	{
		public List<int> Values { get; } = [];
		public void Report(int value) => Values.Add(value);
	}

	[Fact]
	public void AddUpdater_PicksServiceByFeedUrl()
	{
		// Null and whitespace-only URLs both give NullUpdateService; a non-blank URL gives
		// VelopackUpdateService.
		Assert.IsType<NullUpdateService>(Resolve(null));
		Assert.IsType<NullUpdateService>(Resolve(" "));
		Assert.IsType<VelopackUpdateService>(Resolve("https://updates.example.com/feed"));
	}

	[Fact]
	public async Task Check_FindsNewerRelease()
	{
		using var feed = new FeedServer("1.0.1");
		var result = await Installed(feed.Url).CheckForUpdatesAsync(CancellationToken.None);

		// The feed offers 1.0.1 against the installed 1.0.0, so an update is available and is not
		// mandatory.
		Assert.Equal(new UpdateCheckResult(true, "1.0.0", "1.0.1", false, "Доступна версия 1.0.1. Можно обновить и перезапустить."), result);
	}

	[Fact]
	public async Task Download_ReportsProgressAndDoesNotFetchTwice()
	{
		using var feed = new FeedServer("1.0.1");
		var updater = Installed(feed.Url);
		var progress = new Recorder();

		var first = await updater.DownloadPendingUpdateAsync(CancellationToken.None, progress);
		// The second call passes no progress; PackageRequests staying at 1 shows it reused the
		// package fetched by the first call.
		var second = await updater.DownloadPendingUpdateAsync(CancellationToken.None);

		Assert.Equal(new UpdateApplyResult(true, "Обновление 1.0.1 скачано. Перезапустите, чтобы применить."), first);
		Assert.Equal(100, progress.Values[^1]);
		Assert.Equal(new UpdateApplyResult(true, "Обновление уже скачано и готово к установке."), second);
		Assert.Equal(1, feed.PackageRequests);
	}

	[Fact]
	public async Task DownloadAndApply_StartsUpdateProgram()
	{
		using var feed = new FeedServer("1.0.1");
		var progress = new Recorder();

		var result = await Installed(feed.Url, out var root).DownloadAndApplyAsync(CancellationToken.None, progress);

		Assert.Equal(new UpdateApplyResult(true, "Применение обновления…"), result);
		Assert.Equal(100, progress.Values[^1]);
		var started = Path.Combine(root, "started");
		// The update program starts in the background, so the test waits up to 10 seconds for a
		// non-empty file before checking that it got the package's file name.
		SpinWait.SpinUntil(() => File.Exists(started) && new FileInfo(started).Length > 0, TimeSpan.FromSeconds(10));
		Assert.Contains("App-1.0.1-full.nupkg", File.ReadAllText(started));
	}

	[Theory]
	[InlineData("https://updates.example.com/feed", true)]
	[InlineData("http://127.0.0.1:5000/", true)]
	[InlineData("http://localhost/feed", true)]
	[InlineData("http://updates.example.com/feed", false)]
	[InlineData("ftp://updates.example.com/feed", false)]
	[InlineData("feed/releases", false)]
	[InlineData(" ", false)]
	public void Constructor_AcceptsHttpsOrLoopbackHttpOnly(string feedUrl, bool accepted)
	{
		var create = () => new VelopackUpdateService(
			NullLogger<VelopackUpdateService>.Instance, "1.0.0", new UpdateServiceOptions { UpdateFeedUrl = feedUrl });

		if (accepted)
			create();
		else
			Assert.Throws<ArgumentException>(create);
	}

	[Fact]
	public async Task NullService_ExplainsMissingFeedAndCompletesProgress()
	{
		var updater = Resolve(null);
		var progress = new Recorder();

		var check = await updater.CheckForUpdatesAsync(CancellationToken.None);
		var download = await updater.DownloadPendingUpdateAsync(CancellationToken.None, progress);
		var apply = await updater.DownloadAndApplyAsync(CancellationToken.None, progress);

		Assert.Equal("Автообновление выключено: не задан UpdateFeedUrl.", check.Message);
		Assert.Equal(new UpdateApplyResult(false, "Скачивание обновлений недоступно: не задан UpdateFeedUrl."), download);
		Assert.Equal(new UpdateApplyResult(false, "Установка обновлений недоступна: не задан UpdateFeedUrl."), apply);
		// Download and apply each report 100 once even though they do nothing; the check takes no
		// progress.
		Assert.Equal([100, 100], progress.Values);
	}

	[Theory]
	[InlineData("1.2.3.0", "1.2.3")]
	[InlineData(" ", "0.1.0")]
	public async Task NotInstalled_CheckReportsNormalizedVersion(string version, string reported)
	{
		NotInstalled();
		var result = await Resolve("https://updates.example.com/feed", version).CheckForUpdatesAsync(CancellationToken.None);

		Assert.Equal(new UpdateCheckResult(false, reported, null, false, "Автообновление доступно только после установки через Velopack Setup."), result);
	}

	[Fact]
	public async Task NotInstalled_ApplyAsksNothingOfFeed()
	{
		using var feed = new FeedServer("1.0.1");
		NotInstalled();

		var result = await Resolve(feed.Url).DownloadAndApplyAsync(CancellationToken.None);

		Assert.Equal(new UpdateApplyResult(false, "Установка обновлений доступна только после установки через Velopack Setup."), result);
		// Zero requests: the not-installed case is answered before any call to the feed.
		Assert.Equal(0, feed.Requests);
	}

	[Fact]
	public async Task Check_UpToDateDropsPendingUpdate()
	{
		using var feed = new FeedServer("1.0.1");
		var updater = Installed(feed.Url);
		// The first check finds 1.0.1; once the feed drops to 1.0.0, the second check must report
		// up to date and the download must refuse without fetching a package.
		await updater.CheckForUpdatesAsync(CancellationToken.None);
		feed.Version = "1.0.0";
		var progress = new Recorder();

		var check = await updater.CheckForUpdatesAsync(CancellationToken.None);
		var download = await updater.DownloadPendingUpdateAsync(CancellationToken.None, progress);

		Assert.Equal("Установлена актуальная версия.", check.Message);
		Assert.Equal(new UpdateApplyResult(false, "Установлена актуальная версия."), download);
		Assert.Equal([100], progress.Values);
		Assert.Equal(0, feed.PackageRequests);
	}

	[Fact]
	public async Task Check_UnreachableFeedFails()
	{
		// Nothing listens on a port from FreePort, so the connection is refused.
		var result = await Installed($"http://127.0.0.1:{FeedServer.FreePort()}/").CheckForUpdatesAsync(CancellationToken.None);

		Assert.Equal("Не удалось проверить обновления на сервере.", result.Message);
	}

	[Fact]
	public async Task Check_SilentFeedTimesOutOrIsCancelled()
	{
		// The socket accepts connections but never reads or answers, so the HTTP request hangs.
		using var silent = new TcpListener(IPAddress.Loopback, 0);
		silent.Start();
		var updater = Installed($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/");

		// A token that cancels after 1 second must end the check with OperationCanceledException;
		// the 5-second WaitAsync makes a call that ignores the token fail the test instead of
		// hanging.
		await Assert.ThrowsAnyAsync<OperationCanceledException>(() => updater
			.CheckForUpdatesAsync(new CancellationTokenSource(TimeSpan.FromSeconds(1)).Token)
			.WaitAsync(TimeSpan.FromSeconds(5)));

		// With no token, the check must give up on its own after at least 14 seconds and within
		// 25, returning the timeout message.
		var clock = Stopwatch.StartNew();
		var result = await updater.CheckForUpdatesAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(25));

		Assert.Equal("Сервер обновлений не ответил вовремя.", result.Message);
		Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(14));
	}

	[Fact]
	public async Task Download_BadChecksumFails()
	{
		// The served package does not match the listed hashes, so the download must report
		// failure.
		using var feed = new FeedServer("1.0.1", badChecksum: true);

		var result = await Installed(feed.Url).DownloadPendingUpdateAsync(CancellationToken.None);

		Assert.Equal(new UpdateApplyResult(false, "Не удалось скачать обновление."), result);
	}
}
