/*
 * Registers the updater as a singleton and decides at first resolution, from the registered
 * options, whether it gets the inert implementation or the Velopack one.
 */
using Microsoft.Extensions.DependencyInjection;

namespace ElviVio.Launcher.Updater.DependencyInjection;

public static class UpdaterServiceCollectionExtensions
{
	public static IServiceCollection AddUpdater(this IServiceCollection services, string currentVersion, UpdateServiceOptions? options = null)
	{
		ArgumentNullException.ThrowIfNull(services);
		options ??= new UpdateServiceOptions();

		services.AddSingleton(options);
		services.AddSingleton<IUpdateService>(sp =>
		{
			var opts = sp.GetRequiredService<UpdateServiceOptions>();

			// A null, empty or whitespace feed URL selects the inert service instead of reaching
			// the Velopack constructor, which would throw on it.
			if (string.IsNullOrWhiteSpace(opts.UpdateFeedUrl))
			{
				return new NullUpdateService(
					sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<NullUpdateService>>(),
					currentVersion);
			}

			return new VelopackUpdateService(
				sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<VelopackUpdateService>>(),
				currentVersion,
				opts);
		});

		return services;
	}
}
