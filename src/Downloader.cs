using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace TormeVia
{

	public class Downloader
	{
		private static readonly int maxConcurrentDownloads = 6;
		private static readonly int requestTimeoutSeconds = 60;
		private static readonly int maxRetries = 3;
		private static readonly string userAgent = "ObbenixDownloader/1.0 (+https://example.local)";

		public Uri StartUri { get; }

		private readonly string downloadRoot;
		private HttpClient _http;
		private SemaphoreSlim _downloadGate;

		public Downloader(Uri startUri, string downloadRoot)
		{
			StartUri = startUri;
			this.downloadRoot = downloadRoot;

			var handler = new HttpClientHandler
			{
				AllowAutoRedirect = true,
				AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
				MaxAutomaticRedirections = 10,
				UseCookies = false
			};

			_http = new HttpClient(handler)
			{
				Timeout = TimeSpan.FromSeconds(requestTimeoutSeconds)
			};
			_http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
			_http.DefaultRequestHeaders.Accept.ParseAdd("*/*");

			_downloadGate = new SemaphoreSlim(maxConcurrentDownloads);
		}

		public async Task<string> DownloadFileSafe(Uri fileUri)
		{
			// At most six downloads run at once; the slot is also held during the HEAD probe and
			// is released in finally even when a download throws.
			await _downloadGate.WaitAsync();
			try
			{
				var relative = StartUri.MakeRelativeUri(fileUri).ToString();
				var localPath = Path.Combine(downloadRoot, UriToPath(relative));
				Directory.CreateDirectory(Path.GetDirectoryName(localPath));

				// Zielgrösse via HEAD (optional; falls HEAD blockiert ist, einfach GET)
				long? expectedLen = await TryGetContentLength(fileUri);
				// Skip only when HEAD gave a length and the local file matches it; with no known
				// length the file is always fetched again.
				if (File.Exists(localPath) && expectedLen.HasValue && new FileInfo(localPath).Length == expectedLen.Value)
				{
					Console.WriteLine("[SKIP] " + relative + " (already)");
					return localPath;
				}

				// Download mit Retry
				await DownloadWithRetry(fileUri, localPath, expectedLen);
				return localPath;
			}
			finally
			{
				_downloadGate.Release();
			}
		}

		private async Task<long?> TryGetContentLength(Uri fileUri)
		{
			try
			{
				var req = new HttpRequestMessage(HttpMethod.Head, fileUri);
				using (var resp = await _http.SendAsync(req))
				{
					if (resp.IsSuccessStatusCode && resp.Content.Headers.ContentLength.HasValue)
						return resp.Content.Headers.ContentLength.Value;
				}
			}
			catch { /* ignorieren */ }
			return null;
		}

		private async Task DownloadWithRetry(Uri fileUri, string localPath, long? expectedLen)
		{
			for (int attempt = 1; attempt <= maxRetries; attempt++)
			{
				try
				{
					// Streams the body to disk instead of buffering the whole file in memory.
					using (var resp = await _http.GetAsync(fileUri, HttpCompletionOption.ResponseHeadersRead))
					{
						if (!resp.IsSuccessStatusCode)
							throw new HttpRequestException($"{(int)resp.StatusCode} {resp.ReasonPhrase}");

						using (var stream = await resp.Content.ReadAsStreamAsync())
						using (var fs = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
						{
							await stream.CopyToAsync(fs);
						}
					}

					// Sanity-Check der Grösse
					if (expectedLen.HasValue && new FileInfo(localPath).Length != expectedLen.Value)
						throw new IOException("Size mismatch after download.");

					Console.WriteLine($"[OK]   {StartUri.MakeRelativeUri(fileUri)}");
					break;
				}
				catch (Exception ex)
				{
					if (attempt == maxRetries)
					{
						Console.WriteLine($"[FAIL] {StartUri.MakeRelativeUri(fileUri)} -> {ex.Message}");
						throw;
					}
					Console.WriteLine($"[RETRY] {attempt}/{maxRetries} {StartUri.MakeRelativeUri(fileUri)} -> {ex.Message}");
					// Waits 1 s after attempt 1 and 2 s after attempt 2; the third failure
					// rethrows without waiting.
					await Task.Delay(1000 * attempt); // einfacher Backoff
				}
			}
		}

		/// <summary>
		/// Empty, ".." and rooted segments are dropped so the result stays under downloadRoot;
		/// "a/../b%20c.txt" becomes a and "b c.txt" joined with the platform separator.
		/// </summary>
		public string UriToPath(string relative)
		{
			// unescape %20 etc. und keine Laufwerke erfinden
			var parts = Uri.UnescapeDataString(relative)
							.Replace('/', Path.DirectorySeparatorChar)
							.Split(Path.DirectorySeparatorChar)
							.Where(p => !string.IsNullOrWhiteSpace(p) && p != ".." && !Path.IsPathRooted(p))
							.ToArray();
			return Path.Combine(parts);
		}

		private class UriComparer : IEqualityComparer<Uri>
		{
			public bool Equals(Uri x, Uri y)
			{
				if (ReferenceEquals(x, y)) return true;
				if (x is null || y is null) return false;
				return string.Equals(x.AbsoluteUri, y.AbsoluteUri, StringComparison.OrdinalIgnoreCase);
			}

			/// <summary>
			/// Lowercasing keeps hashes equal for URIs that Equals treats as equal ignoring case.
			/// </summary>
			public int GetHashCode(Uri obj)
				=> (obj?.AbsoluteUri ?? "").ToLowerInvariant().GetHashCode();
		}
	}
}
