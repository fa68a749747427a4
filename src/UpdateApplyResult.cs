/*
 * Immutable outcome of a download or apply, with success and message.
 */
namespace ElviVio.Launcher.Updater;

public sealed record UpdateApplyResult(bool Success, string Message);
