namespace ElviVio.Launcher.Updater;

/// <summary>
/// Конфигурация Velopack-обновлений для лаунчера.
/// В минимальной версии нам нужен только HTTP-фид (URL на папку с релизами).
/// </summary>
public sealed class UpdateServiceOptions
{
	/// <summary>
	/// URL фида обновлений (локального или удалённого), где лежат артефакты Velopack.
	/// </summary>
	public string UpdateFeedUrl { get; set; } = string.Empty;

	/// <summary>
	/// Канал обновлений (stable, beta, alpha, ...).
	/// Для MVP по умолчанию stable.
	/// </summary>
	public string UpdateChannel { get; set; } = "stable";
}
