using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Net;

namespace TormeVia
{

	internal static class HttpFileNamesRetriever
	{
		private static readonly Regex HrefRegex = new Regex(
			"href\\s*=\\s*['\"](?<url>[^'\"]+)['\"]",
			RegexOptions.IgnoreCase | RegexOptions.Compiled
		);

		private static HttpClient _http;

		public static async Task<List<string>> GetFileNames(string rootUrl)
		{
			Uri startUri = new Uri(rootUrl);

			// This setting applies process-wide, not just to this client.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

			_http = new HttpClient();
			_http.DefaultRequestHeaders.UserAgent.ParseAdd("TormeVia/1.0");

			var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			var toVisit = new Stack<Uri>();
			var fileLinks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			toVisit.Push(startUri);

			while (toVisit.Count > 0)
			{
				Uri current = toVisit.Pop();
				string norm = Normalize(current);
				// Visited keys drop query, fragment and trailing slash, so "/a" and "/a/" are
				// fetched once.
				if (visited.Contains(norm)) continue;
				visited.Add(norm);

				string html;
				try
				{
					html = await _http.GetStringAsync(current);
				}
				catch
				{
					// A page that fails to load is skipped and stays marked visited, so it is not
					// retried.
					continue;
				}

				foreach (Match m in HrefRegex.Matches(html))
				{
					string href = m.Groups["url"].Value.Trim();
					if (string.IsNullOrWhiteSpace(href)) continue;

					if (!Uri.TryCreate(current, href, out Uri u)) continue;
					// Only same-host links under startUri are followed, so parent links never
					// leave the tree.
					if (!IsAllowed(startUri, u)) continue;

					if (IsDirectoryLink(href))
					{
						toVisit.Push(NormalizeAsDirectory(u));
					}
					else
					{
						fileLinks.Add(u.ToString());
					}
				}
			}

			return fileLinks.ToList();
		}

		private static bool IsAllowed(Uri startUri, Uri u)
		{
			if (!u.IsAbsoluteUri) return false;
			if (!string.Equals(u.Host, startUri.Host, StringComparison.OrdinalIgnoreCase)) return false;
			return startUri.IsBaseOf(u);
		}

		/// <summary>
		/// A trailing slash or a path with no extension counts as a directory: "docs" is crawled,
		/// "a.txt?x=1" is a file.
		/// </summary>
		private static bool IsDirectoryLink(string href)
		{
			if (href.EndsWith("/")) return true;
			var path = href.Split('?', '#').First();
			return string.IsNullOrEmpty(Path.GetExtension(path));
		}

		private static Uri NormalizeAsDirectory(Uri u)
		{
			string s = u.ToString();
			if (!s.EndsWith("/")) s += "/";
			return new Uri(s);
		}

		private static string Normalize(Uri u)
			=> u.GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path, UriFormat.UriEscaped)
				.TrimEnd('/');
	}
}
