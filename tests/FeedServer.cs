/*
 * Fakes a Velopack release feed over HttpListener on loopback for the update tests. The
 * constructor takes a free port, starts the listener and runs ServeAsync in the background until
 * Dispose closes the listener. Requests whose path ends in .nupkg get the package bytes, and every
 * other path gets a JSON listing built from the current Version. Requests and PackageRequests
 * count what arrived, so tests can check whether the service touched the feed at all or fetched
 * the package.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace ElviVio.Launcher.Updater.Tests;

/// <summary>
/// A Velopack feed on 127.0.0.1: releases.stable.json lists one full package of a few bytes,
/// which is served as its .nupkg.
/// </summary>
public sealed class FeedServer : IDisposable
{
	private static readonly byte[] Package = "a few bytes of package"u8.ToArray();
	private readonly HttpListener _listener = new();
	private readonly bool _badChecksum;

	public FeedServer(string version, bool badChecksum = false)
	{
		Version = version;
		_badChecksum = badChecksum;
		Url = $"http://127.0.0.1:{FreePort()}/";
		_listener.Prefixes.Add(Url);
		_listener.Start();
		_ = Task.Run(ServeAsync);
	}

	public string Url { get; }
	public string Version { get; set; }
	public int Requests { get; private set; }
	public int PackageRequests { get; private set; }

	/// <summary>
	/// Binding port 0 makes the OS pick an unused port, which is read and released, so nothing is
	/// listening on it until a caller binds it.
	/// </summary>
	public static int FreePort()
	{
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		var port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		return port;
	}

	private async Task ServeAsync()
	{
		while (_listener.IsListening)
		{
			var context = await _listener.GetContextAsync();
			Requests++;
			byte[] body;
			if (context.Request.Url!.AbsolutePath.EndsWith(".nupkg"))
			{
				PackageRequests++;
				// The listing still advertises the hashes and size of Package, so these different
				// bytes fail any check against it.
				body = _badChecksum ? "other bytes"u8.ToArray() : Package;
			}
			else
			{
				// The listing is built per request, so a change to Version shows up in the very
				// next response.
				body = JsonSerializer.SerializeToUtf8Bytes(new
				{
					Assets = new[]
					{
						new
						{
							PackageId = "App",
							Version,
							Type = "Full",
							FileName = $"App-{Version}-full.nupkg",
							SHA1 = Convert.ToHexString(SHA1.HashData(Package)),
							SHA256 = Convert.ToHexString(SHA256.HashData(Package)),
							Size = Package.Length,
						},
					},
				});
			}
			await context.Response.OutputStream.WriteAsync(body);
			// Closing ends the response, so the client sees a complete body.
			context.Response.Close();
		}
	}

	public void Dispose() => _listener.Close();
}
