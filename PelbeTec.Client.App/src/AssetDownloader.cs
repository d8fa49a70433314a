// AssetDownloader.cs
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PelbeTec.Client.App
{
    /// <summary>
    /// Downloads the files that HTML src attributes reference under assets/ into a temp folder and
    /// points those attributes at the local copies. The name-to-path map lasts as long as the
    /// instance, so repeated RewriteAsync calls try each name at most once.
    /// </summary>
    public sealed class AssetDownloader
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        /// <summary>
        /// Group 1 is src= plus the opening quote, group 2 is the name after assets/, and group 3
        /// is the closing quote. For src="assets/a.png" these are src=", a.png and ".
        /// </summary>
        private static readonly Regex ImgSrc = new Regex(@"(src\s*=\s*[""'])assets/([^""']+)([""'])", RegexOptions.IgnoreCase);

        private readonly string _baseUrl;
        private readonly string _cacheDir;
        /// <summary>
        /// An empty value marks a name whose download or write failed.
        /// </summary>
        private readonly Dictionary<string, string> _map = new(StringComparer.OrdinalIgnoreCase); // name → local path

        public AssetDownloader(string host, int port)
        {
            _baseUrl = $"http://{host}:{port}";
            _cacheDir = Path.Combine(Path.GetTempPath(), "pelbetec_client_assets");
            Directory.CreateDirectory(_cacheDir);
        }

        /// <summary>Скачивает все файлы из assets/, заменяет src на локальные пути.</summary>
        public async Task<string> RewriteAsync(string html)
        {
            if (string.IsNullOrEmpty(html)) return html;
            var matches = ImgSrc.Matches(html);
            foreach (Match m in matches)
            {
                var name = m.Groups[2].Value;
                // Also skips duplicates within the same HTML, because the first occurrence already
                // filled the map.
                if (_map.ContainsKey(name)) continue;
                var local = Path.Combine(_cacheDir, Sanitize(name));
                // A failed download or write records an empty path. The name is then not retried
                // by this instance, and its src is left unchanged.
                try
                {
                    // A file already in the cache folder is reused without a request, even if an
                    // earlier instance downloaded it.
                    if (!File.Exists(local))
                    {
                        var data = await Http.GetByteArrayAsync($"{_baseUrl}/assets/{name}");
                        await File.WriteAllBytesAsync(local, data);
                    }
                    _map[name] = local;
                }
                catch { _map[name] = ""; }
            }

            // Only names with a non-empty path are rewritten. For example, src="assets/a.png"
            // becomes src="<temp>/pelbetec_client_assets/a.png".
            return ImgSrc.Replace(html, m =>
            {
                var name = m.Groups[2].Value;
                return _map.TryGetValue(name, out var local) && local.Length > 0
                    ? m.Groups[1].Value + local + m.Groups[3].Value
                    : m.Value;
            });
        }

        private static string Sanitize(string name)
        {
            // Each invalid file-name character becomes '_', so "img/a.png" is stored as
            // "img_a.png".
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name;
        }
    }
}
