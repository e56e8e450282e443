/*
 * Tests Transfer.Run, Plugin.CheckUpdate, Transfer.SafeName and Library persistence against a
 * local HttpListener server. Each test gets its own server and unique temp folder, and Dispose
 * removes both afterwards. Served registers a body on the server and builds a Plugin whose Url
 * points at it. Two tests set the statics Plugin.UpdateFeed and Library.Store, which keep the last
 * value assigned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Privenex.Tests {
/// <summary>A download server on 127.0.0.1: each path answers its bytes, any other path 404.</summary>
sealed class Server : IDisposable {
	readonly HttpListener listener = new HttpListener();
	/// <summary>
	/// Keys are request paths as Uri.AbsolutePath gives them: still percent-encoded and without the
	/// query string.
	/// </summary>
	public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
	public readonly string Root;
	public Server() {
		var probe = new TcpListener(IPAddress.Loopback, 0);
		// Port 0 lets the system pick a free port; the probe is then stopped so HttpListener can
		// bind to it.
		probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
		Root = "http://127.0.0.1:" + port + "/";
		listener.Prefixes.Add(Root); listener.Start();
		// Serves requests on the thread pool until Dispose closes the listener, which makes
		// GetContextAsync throw and ends the loop.
		Task.Run(async () => {
			while (true) {
				HttpListenerContext c;
				try { c = await listener.GetContextAsync(); } catch (Exception) { return; }
				byte[] body;
				// An unknown path gets a 404 with no body. A known one sends Content-Length, so
				// the client knows the total size.
				if (!Files.TryGetValue(c.Request.Url.AbsolutePath, out body)) c.Response.StatusCode = 404;
				else { c.Response.ContentLength64 = body.Length; c.Response.OutputStream.Write(body, 0, body.Length); }
				// Sends the response and frees the connection.
				c.Response.Close();
			}
		});
	}
	public void Dispose() { listener.Close(); }
}

public class TransferTests : IDisposable {
	/// <summary>
	/// Not created here; the tests rely on Transfer.Run creating it.
	/// </summary>
	readonly string dir = Path.Combine(Path.GetTempPath(), "privenex-" + Guid.NewGuid().ToString("N"));
	readonly Server server = new Server();
	public void Dispose() { server.Dispose(); if (Directory.Exists(dir)) Directory.Delete(dir, true); }
	Plugin Served(string path, byte[] body, string file) {
		server.Files[path] = body;
		// Root already ends in '/', so the path's leading slash is trimmed to avoid a double
		// slash.
		return new Plugin { Name = file, FileName = file, Url = server.Root + path.TrimStart('/') };
	}

	[Fact]
	public async Task DownloadLandsUnderItsNameThenNumbered() {
		byte[] body = Encoding.UTF8.GetBytes("desc:Phase Echo\n");
		var p = Served("/plugins/Phase-Echo.jsfx", body, "Phase-Echo.jsfx");
		int mode = -1;
		// Only the first call passes a mode callback, so that parameter is optional. A known
		// length is expected to report mode 1.
		string first = await Transfer.Run(p, dir, CancellationToken.None, (d, t) => { }, m => mode = m);
		string second = await Transfer.Run(p, dir, CancellationToken.None, (d, t) => { });
		Assert.Equal(Path.Combine(dir, "Phase-Echo.jsfx"), first);
		// A second download of the same name gets " (2)" inserted before the extension.
		Assert.Equal(Path.Combine(dir, "Phase-Echo (2).jsfx"), second);
		Assert.Equal(1, mode);
		Assert.Equal(body, File.ReadAllBytes(first));
		Assert.Equal(body, File.ReadAllBytes(second));
		Assert.Equal(2, Directory.GetFiles(dir).Length);
	}

	[Fact]
	public async Task WithoutUrlTheBundledResourceIsCopied() {
		// A plugin with no Url is served from the bundled resource named by FileName, read back
		// here through Transfer.Asset.
		string dest = await Transfer.Run(new Plugin { FileName = "desktop-icon.png" }, dir, CancellationToken.None, (d, t) => { });
		var expected = new MemoryStream();
		using (Stream s = Transfer.Asset("desktop-icon.png")) s.CopyTo(expected);
		Assert.Equal(expected.ToArray(), File.ReadAllBytes(dest));
	}

	[Fact]
	public async Task FailedOrCancelledDownloadLeavesNoFile() {
		var missing = new Plugin { FileName = "gone.jsfx", Url = server.Root + "gone.jsfx" };
		// A 404 surfaces as HttpRequestException.
		await Assert.ThrowsAsync<HttpRequestException>(() => Transfer.Run(missing, dir, CancellationToken.None, (d, t) => { }));
		var p = Served("/Tone-Shelf.jsfx", new byte[200000], "Tone-Shelf.jsfx");
		var cts = new CancellationTokenSource();
		// The last progress report comes once the body is written; cancelling there leaves a whole .part behind.
		await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Transfer.Run(p, dir, cts.Token, (d, t) => cts.Cancel()));
		// Neither the 404 nor the cancelled run may leave a file, including a partial one.
		Assert.Empty(Directory.GetFiles(dir));
	}

	[Fact]
	public async Task UpdateFeedGivesAPackageThatIsChecked() {
		byte[] setup = Encoding.ASCII.GetBytes("MZ setup");
		// The hash is built in uppercase but the feed sends it lowercase, so Run must accept
		// either case.
		string hash = BitConverter.ToString(SHA256.Create().ComputeHash(setup)).Replace("-", "");
		server.Files["/dl/PRIVENEX%20Setup.exe"] = setup;
		server.Files["/page.exe"] = Encoding.ASCII.GetBytes("<html>");
		Plugin.UpdateFeed = server.Root + "update.json";
		// The feed URL has a %20 and a query string; the asserted FileName is the decoded last
		// segment without the query.
		server.Files["/update.json"] = Encoding.UTF8.GetBytes("{\"version\": \"99.1\", \"url\": \"" + server.Root + "dl/PRIVENEX%20Setup.exe?from=feed\", \"sha256\": \"" + hash.ToLower() + "\"}");
		Plugin update = await Plugin.CheckUpdate();
		Assert.Equal("PRIVENEX Setup.exe", update.FileName);
		Assert.Equal("99.1", update.Version);
		Assert.Equal(setup, File.ReadAllBytes(await Transfer.Run(update, dir, CancellationToken.None, (d, t) => { })));

		// A hash that does not match the body makes Run throw InvalidDataException.
		update.ExpectedHash = new string('0', 64);
		var wrong = await Assert.ThrowsAsync<InvalidDataException>(() => Transfer.Run(update, dir, CancellationToken.None, (d, t) => { }));
		Assert.Equal("更新文件校验失败，请重新下载。", wrong.Message);
		// The served setup body begins with "MZ"; the page body does not.
		update.Url = server.Root + "page.exe";
		var page = await Assert.ThrowsAsync<InvalidDataException>(() => Transfer.Run(update, dir, CancellationToken.None, (d, t) => { }));
		Assert.Equal("更新链接未返回 Windows 程序。", page.Message);
		// Only the first, verified download remains; the two rejected runs leave nothing behind.
		Assert.Single(Directory.GetFiles(dir));

		server.Files["/update.json"] = Encoding.UTF8.GetBytes("{\"version\": \"1.0.0.0\", \"url\": \"" + server.Root + "dl/old.exe\"}");
		Assert.Null(await Plugin.CheckUpdate());
	}

	[Fact]
	public void SafeNameRules() {
		Func<string, string> name = path => Transfer.SafeName(new Uri("https://downloads.example/" + path));
		// Mono on Linux forbids only NUL and '/' in a file name, so there '<' and '>' stay.
		Assert.Equal(Path.GetInvalidFileNameChars().Contains('<') ? "a_b_.exe" : "a<b>.exe", name("x/a%3Cb%3E.exe"));
		// "con" and "LPT1" are prefixed whatever their case, while "console" is left alone.
		Assert.Equal("_con.txt", name("con.txt"));
		Assert.Equal("_LPT1", name("LPT1"));
		Assert.Equal("console.txt", name("console.txt"));
		// An empty name or one of only dots falls back to audio-download.bin.
		Assert.Equal("audio-download.bin", name(""));
		Assert.Equal("audio-download.bin", name("x/..."));
		// A 150-character stem is cut to 105 characters and the extension is kept, giving 109 in
		// all.
		Assert.Equal(new string('a', 105) + ".exe", name(new string('a', 150) + ".exe"));
	}

	[Fact]
	public void LibrarySavedTwiceLoadsBack() {
		// The store directory does not exist yet, so Save must create it.
		Library.Store = Path.Combine(dir, "store", "library.xml");
		var time = new DateTime(2026, 12, 1, 9, 30, 0);
		var saved = new Library { Folder = Path.Combine(dir, "out"), ListView = false, DarkMode = true };
		saved.Save();
		// Catalog entry 1 is expected to be Tone Shelf, as asserted below.
		saved.Records.Add(new Record { Plugin = Plugin.Catalog()[1], Path = Path.Combine(dir, "out", "Tone-Shelf.jsfx"), Time = time });
		saved.Save();
		Library loaded = Library.Load();
		Assert.Equal(saved.Folder, loaded.Folder);
		Assert.False(loaded.ListView);
		Assert.True(loaded.DarkMode);
		Assert.Equal("Tone Shelf", loaded.Records.Single().Plugin.Name);
		Assert.Equal(saved.Records[0].Path, loaded.Records[0].Path);
		Assert.Equal(time, loaded.Records[0].Time);
		// Saving twice must overwrite in place and leave no temporary or backup files next to
		// library.xml.
		Assert.Equal(new[] { "library.xml" }, Directory.GetFiles(Path.GetDirectoryName(Library.Store)).Select(Path.GetFileName));
	}
}
}
