/*
 * Immutable outcome of an update check, including current and offered versions.
 */
namespace ElviVio.Launcher.Updater;

public sealed record UpdateCheckResult(
	bool UpdateAvailable,
	string CurrentVersion,
	string? AvailableVersion,
	bool Mandatory,
	string? Message);
