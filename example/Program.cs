using System.Reflection;
using ElviVio.Launcher.Updater;
using ElviVio.Launcher.Updater.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Velopack;

// Velopack's hooks run first, before any UpdateManager is made.
VelopackApp.Build().Run();

var command = args.Length > 0 ? args[0] : "check";
var feedUrl = args.Length > 1 ? args[1] : string.Empty;
var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty;

using var provider = new ServiceCollection()
	.AddLogging(logging => logging.AddConsole())
	.AddUpdater(version, new UpdateServiceOptions { UpdateFeedUrl = feedUrl })
	.BuildServiceProvider();
var updater = provider.GetRequiredService<IUpdateService>();
var progress = new ConsoleProgress();

object result = command switch
{
	"check" => await updater.CheckForUpdatesAsync(CancellationToken.None),
	"download" => await updater.DownloadPendingUpdateAsync(CancellationToken.None, progress),
	"apply" => await updater.DownloadAndApplyAsync(CancellationToken.None, progress),
	_ => "Usage: [check|download|apply] [feedUrl]",
};
Console.WriteLine(result);

/// <summary>
/// Writes each reported percentage at once, in order with the rest of the output.
/// </summary>
sealed class ConsoleProgress : IProgress<int>
{
	public void Report(int value) => Console.WriteLine($"{value}%");
}
