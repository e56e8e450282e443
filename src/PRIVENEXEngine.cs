using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Xml.Serialization;

namespace Privenex {
/// <summary>一个可安装到宿主目录的音频文件。</summary>
public class Plugin {
	/// <summary>
	/// FileName names both the embedded resource that Transfer.Run reads when Url is null and the
	/// file name written into the target folder.
	/// </summary>
	public string Id, Name, Kind, Format, Version, Author, Description, FileName;
	/// <summary>新版插件可直接下载；为空时仍使用随程序打包的同名资源。</summary>
	public string Url;
	/// <summary>表示该下载链接是普通 Windows 程序，而非音频插件。</summary>
	[XmlIgnore] public bool UpdatePackage;
	/// <summary>
	/// A hex SHA-256 digest copied from the update feed; XmlIgnore keeps it and UpdatePackage out
	/// of library.xml, so a reloaded Plugin has neither.
	/// </summary>
	[XmlIgnore] public string ExpectedHash;

	public Plugin() {}
	public Plugin(string id, string name, string kind, string format, string version, string author,
		string description, string fileName, string url = null) {
		Id = id; Name = name; Kind = kind; Format = format; Version = version;
		Author = author; Description = description; FileName = fileName; Url = url;
	}
	/// <summary>
	/// Builds a new list on every call, and every entry here has a Url, so Transfer.Run takes the
	/// network path for each of them.
	/// </summary>
	public static List<Plugin> Catalog() {
		return new List<Plugin> {
			new Plugin("echo", "Phase Echo", "延迟", "JSFX", "1.0", "PRIVENEX Audio",
				"交叉反馈的立体声延迟，让回声在左右声道间流动。", "Phase-Echo.jsfx",
				"https://downloads.example/privenex/static/plugins/Phase-Echo.jsfx"),
			new Plugin("tone", "Tone Shelf", "均衡", "JSFX", "1.0", "PRIVENEX Audio",
				"用高架滤波器提升空气感，或柔化明亮的高频。", "Tone-Shelf.jsfx",
				"https://downloads.example/privenex/static/plugins/Tone-Shelf.jsfx"),
			new Plugin("drive", "Ember Drive", "饱和", "JSFX", "1.0", "PRIVENEX Audio",
				"混合柔和的软削波失真，为声音增添颗粒感。", "Ember-Drive.jsfx",
				"https://downloads.example/privenex/static/plugins/Ember-Drive.jsfx"),
			new Plugin("suite", "ReaPlugs", "套装", "VST2 · x64", "2.36", "Cockos",
				"包含 ReaEQ、ReaComp 等效果器的 Windows 插件套装。", "reaplugs236_x64-install.exe",
				"https://www.reaper.fm/reaplugs/reaplugs236_x64-install.exe"),
		};
	}
	/// <summary>更新源：{"version": "…", "url": "…", "sha256": "…"}，sha256 可省略。</summary>
	public static string UpdateFeed = "https://downloads.example/privenex/static/update.json";
	/// <summary>读取更新源；版本不高于当前程序时返回 null，否则返回待校验的新版安装程序。</summary>
	public static async Task<Plugin> CheckUpdate() {
		var feed = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(
			await NetworkDownload.Client.GetStringAsync(UpdateFeed).ConfigureAwait(false));
		if (new Version(feed["version"]) <= Assembly.GetExecutingAssembly().GetName().Version) return null;
		string hash;
		// When the feed omits sha256, hash stays null and Transfer.Run skips the digest check.
		feed.TryGetValue("sha256", out hash);
		return new Plugin { Name = "PRIVENEX Audio", Version = feed["version"], Url = feed["url"],
			FileName = Transfer.SafeName(new Uri(feed["url"])), UpdatePackage = true, ExpectedHash = hash };
	}
}

/// <summary>
/// One finished transfer: the plugin, where it was saved and when.
/// </summary>
public class Record {
	public Plugin Plugin;
	public string Path;
	public DateTime Time;
}

public class Library {
	public static string Store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
		"PRIVENEX Audio", "library.xml");
	public string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
		"Downloads", "PRIVENEX Audio");
	public bool ListView = true;
	public bool DarkMode = false;
	public List<Record> Records = new List<Record>();
	public static Library Load() {
		// With no saved file, the defaults from the field initializers (Downloads folder, list
		// view, light mode, empty history) are used.
		if (!File.Exists(Store)) return new Library();
		using (FileStream f = File.OpenRead(Store))
			return (Library)new XmlSerializer(typeof(Library)).Deserialize(f);
	}
	public void Save() {
		Directory.CreateDirectory(Path.GetDirectoryName(Store));
		// Writing to a side file first means a failed Serialize never truncates the existing
		// library.xml.
		string tmp = Store + ".new";
		using (FileStream f = File.Create(tmp)) new XmlSerializer(typeof(Library)).Serialize(f, this);
		// File.Replace needs an existing destination, so the first save falls back to Move.
		if (File.Exists(Store)) File.Replace(tmp, Store, null); else File.Move(tmp, Store);
	}
}

public static class Transfer {
	public static Stream Asset(string name) {
		Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
		if (s == null) throw new FileNotFoundException(name);
		return s;
	}
	public static string SafeName(Uri uri) {
		string n = Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath));
		foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
		n = n.Trim().TrimEnd('.');
		if (n.Length == 0) n = "audio-download.bin";
		if (n.Length > 140) n = n.Substring(0, 105) + Path.GetExtension(n).Substring(0,
			Math.Min(24, Path.GetExtension(n).Length));
		// Windows device names get a prefix, so "con.txt" becomes "_con.txt".
		if (Regex.IsMatch(n, "^(con|prn|aux|nul|com\\d|lpt\\d)(\\.|$)", RegexOptions.IgnoreCase)) n = "_" + n;
		return n;
	}
	/// <summary>可取消的异步传输：内置插件写入临时文件；网络插件按进度即时写入同一临时文件。</summary>
	public static async Task<string> Run(Plugin p, string dir, CancellationToken token,
		Action<long, long> progress, Action<int> mode = null) {
		Directory.CreateDirectory(dir);
		// A random GUID name ending in .part keeps unfinished data away from the final name and
		// avoids collisions between parallel transfers.
		string tmp = Path.Combine(dir, ".privenex-" + Guid.NewGuid().ToString("N") + ".part");
		try {
			if (p.Url != null) {
				// Passing a no-op when mode is null lets NetworkDownload call it without checking.
				await NetworkDownload.Run(p.Url, tmp, token, progress, mode ?? (n => { }));
			} else {
				using (Stream input = Asset(p.FileName))
					await Copy(input, input.Length, tmp, token, progress);
			}
			// A cancellation that arrives after the copy finishes still stops the file from being
			// moved into place.
			token.ThrowIfCancellationRequested();
			if (p.UpdatePackage) {
				using (FileStream check = File.OpenRead(tmp)) {
					// Windows executables start with the bytes 'M' 'Z', so any other content, such
					// as an HTML error page, is rejected.
					if (check.ReadByte() != 0x4D || check.ReadByte() != 0x5A)
						throw new InvalidDataException("更新链接未返回 Windows 程序。");
					// 带有哈希时校验下载内容，不一致则拒绝。
					if (!string.IsNullOrEmpty(p.ExpectedHash)) {
						// Rewind because two bytes were already read, and the hash must cover the
						// whole file.
						check.Position = 0;
						using (SHA256 sha = SHA256.Create()) {
							// ComputeHash bytes become uppercase hex without dashes, and the
							// comparison ignores case, so a lowercase feed digest still matches.
							string actual = BitConverter.ToString(sha.ComputeHash(check)).Replace("-", "");
							if (!actual.Equals(p.ExpectedHash, StringComparison.OrdinalIgnoreCase))
								throw new InvalidDataException("更新文件校验失败，请重新下载。");
						}
					}
				}
			}
			string dest = Path.Combine(dir, p.FileName);
			// 同名文件不覆盖，改用带序号的文件名。
			for (int n = 2; File.Exists(dest); n++) dest = Path.Combine(dir,
				Path.GetFileNameWithoutExtension(p.FileName) + " (" + n + ")" + Path.GetExtension(p.FileName));
			File.Move(tmp, dest);
			return dest;
		} finally {
			// After a successful Move the temp path no longer exists; on failure or cancellation
			// this removes the partial file.
			if (File.Exists(tmp)) File.Delete(tmp);
		}
	}
	internal static async Task Copy(Stream source, long length, string tmp, CancellationToken token,
		Action<long, long> progress) {
		byte[] buf = new byte[81920];
		long total = 0;
		var timer = System.Diagnostics.Stopwatch.StartNew();
		using (FileStream output = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write,
			FileShare.None, 81920, true)) {
			int n;
			while ((n = await source.ReadAsync(buf, 0, buf.Length, token).ConfigureAwait(false)) > 0) {
				await output.WriteAsync(buf, 0, n, token).ConfigureAwait(false);
				total += n;
				// Progress is reported at most about every 160 ms to limit UI updates; the final
				// call after the loop reports the exact total.
				if (timer.ElapsedMilliseconds >= 160) { progress(total, length); timer.Restart(); }
			}
		}
		// A length of -1 means the size is unknown, so only an empty result is rejected; with a
		// header of 1000 bytes, receiving 900 throws.
		if (total == 0 || (length >= 0 && total != length))
			throw new IOException("文件不完整，请重试。");
		progress(total, length);
	}
}

/// <summary>网络下载：收到响应头后报告模式（1 为已知长度，0 为未知），正文经 Transfer.Copy 写入临时文件。</summary>
public static class NetworkDownload {
	/// <summary>
	/// One shared client serves both the update feed and the downloads.
	/// </summary>
	internal static readonly HttpClient Client = new HttpClient();
	public static async Task Run(string url, string tmp, CancellationToken token,
		Action<long, long> progress, Action<int> mode) {
		// ResponseHeadersRead returns as soon as the headers arrive, so mode is reported before
		// the body streams through Copy instead of being buffered in memory.
		using (HttpResponseMessage response = await Client.GetAsync(url,
			HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false)) {
			if (!response.IsSuccessStatusCode)
				throw new HttpRequestException("下载失败，服务器返回 " + (int)response.StatusCode + "。");
			long? length = response.Content.Headers.ContentLength;
			mode(length.HasValue ? 1 : 0);
			using (Stream body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
				await Transfer.Copy(body, length ?? -1, tmp, token, progress).ConfigureAwait(false);
		}
	}
}
}
