/*
 * Sends one exported feed file's rows to the PMS v1 HTTP API, provided app settings enable it.
 * TrySendAsync picks the feed from the longest matching file-name prefix and checks the feed
 * filter. It then maps the rows with PmsMapper and posts the records in batches to the module
 * endpoint, awaiting each request before the next. Each request carries the API key, an optional
 * site header and an idempotency key derived from the batch body, and every outcome is appended to
 * a log file. Settings are read from AppSettings on each use, except the HTTP timeout, which is
 * fixed when the shared client is created.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace IxtaDor
{
    /// <summary>
    /// Uploads exported feed rows into PMS v1.
    ///
    /// Failures are caught and logged, never rethrown to the caller.
    /// </summary>
    internal static class PmsUploader
    {
        /// <summary>
        /// One client shared by all posts. Its timeout is read once, during type initialization, so
        /// changing PmsTimeoutSeconds later has no effect on it.
        /// </summary>
        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(GetInt("PmsTimeoutSeconds", 300)) };

        /// <summary>
        /// The longest matching prefix wins, so a "room-types-online…" file is not taken as
        /// "room-types". Both room-type prefixes go to the "room-types" module.
        /// </summary>
        private static readonly string[] AllPrefixes = { "room-types-online", "room-types", "rooms", "bookings-", "calendar-", "cm-rate", "out-of-order-" };
        /// <summary>
        /// Maps each file prefix to the API path segment posted to under /api/v1/.
        /// </summary>
        private static readonly Dictionary<string, string> Modules = new Dictionary<string, string>
        {
            { "room-types", "room-types" },
            { "room-types-online", "room-types" },
            { "rooms", "rooms" },
            { "bookings-", "bookings" },
            { "calendar-", "calendar" },
            { "cm-rate", "cm-rates" },
            { "out-of-order-", "out-of-order" },
        };

        /// <summary>
        /// Read from configuration on every call rather than cached.
        /// </summary>
        private static bool Enabled { get { return GetBool("PmsEnabled", false); } }

        public static async Task TrySendAsync(string filePath, JArray rows)
        {
            try
            {
                // These cases return quietly, without writing a log entry.
                if (!Enabled || string.IsNullOrEmpty(filePath) || rows == null || rows.Count == 0) return;

                string fileName = Path.GetFileName(filePath);
                string prefix = AllPrefixes
                    .Where(p => fileName.StartsWith(p))
                    .OrderByDescending(p => p.Length)
                    .FirstOrDefault();
                // FeedEnabled is given the prefix, so PmsFeeds must list prefixes such as
                // "bookings-" rather than module names.
                if (prefix == null || !Modules.ContainsKey(prefix) || !FeedEnabled(prefix)) return;

                var mapped = PmsMapper.Map(prefix, rows);

                if (mapped == null || mapped.Count == 0)
                {
                    Log(prefix + ": nothing to send after mapping (" + rows.Count + " row(s) in).");
                    return;
                }

                // The site is taken from the first raw row, not the mapped records, and falls back
                // to PmsSiteId. It is applied to every batch.
                var firstRow = rows.FirstOrDefault() as JObject;
                string site = firstRow == null ? null : firstRow["site"]?.ToString();
                if (string.IsNullOrEmpty(site)) site = Get("PmsSiteId", "");
                // GetInt rejects zero and negative values, so the offset loop always advances.
                int batch = GetInt("PmsBatchSize", 250);

                // Send in batches of the configured size.
                for (int offset = 0; offset < mapped.Count; offset += batch)
                {
                    var slice = new JArray();
                    // With 600 records and a batch size of 250, this gives three posts of 250, 250
                    // and 100 records. Their labels run "[1-250 of 600]", "[251-500 of 600]" and
                    // "[501-600 of 600]".
                    for (int i = offset; i < offset + batch && i < mapped.Count; i++) slice.Add(mapped[i].DeepClone());

                    // The label also prefixes the idempotency key, so identical bodies sent at
                    // different batch positions get different keys.
                    string label = mapped.Count > batch ? prefix + " [" + (offset + 1) + "-" + (offset + slice.Count) + " of " + mapped.Count + "]" : prefix;
                    await PostAsync(Modules[prefix], label, slice, site).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Log("error: " + ex.Message);
            }
        }

        private static async Task PostAsync(string module, string feed, JArray payload, string site)
        {
            string url = BaseUrl() + "/api/v1/" + module;
            string body = payload.ToString();
            using (var request = new HttpRequestMessage(HttpMethod.Post, url))
            using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
            {
                request.Content = content;
                request.Headers.Add("X-API-KEY", Get("PmsApiKey", ""));
                if (!string.IsNullOrEmpty(site)) request.Headers.Add("X-Site-Id", site);
                // The key is the label plus 16 hex characters of the body's SHA-1. Resending an
                // identical batch under the same label produces the same key.
                request.Headers.Add("Idempotency-Key", feed + "-" + Hash(body));

                // A non-success status does not throw; it is only logged. A network error or
                // timeout throws into TrySendAsync's catch, and the remaining batches are not
                // sent.
                var response = await client.SendAsync(request).ConfigureAwait(false);
                string responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Log(feed + " site=" + site + " -> POST " + url + " : " + (int)response.StatusCode + " " + response.StatusCode + ", " + payload.Count + " record(s). " + Summarise(responseBody));
            }
        }

        /// <summary>
        /// Pulls the known fields out of a JSON object response. When the body does not parse as an
        /// object or has none of those fields, it falls back to the raw text cut to 300 characters.
        /// </summary>
        private static string Summarise(string responseBody)
        {
            if (string.IsNullOrWhiteSpace(responseBody)) return "";
            try
            {
                var json = JObject.Parse(responseBody);
                var parts = new List<string>();
                foreach (string key in new[] { "status", "action", "message", "error_code" })
                {
                    JToken value;
                    if (json.TryGetValue(key, out value)) parts.Add(key + "=" + value);
                }
                JToken summary;
                if (json.TryGetValue("summary", out summary)) parts.Add("summary=" + summary.ToString(Newtonsoft.Json.Formatting.None));
                if (parts.Count > 0) return string.Join(" ", parts);
            }
            catch { }

            return responseBody.Length <= 300 ? responseBody : responseBody.Substring(0, 300) + "…";
        }

        private static bool FeedEnabled(string feed)
        {
            string configured = Get("PmsFeeds", "");
            // An empty setting enables every feed. Otherwise entries are comma-separated, trimmed
            // and compared case-insensitively.
            if (string.IsNullOrWhiteSpace(configured)) return true;
            return configured.Split(',').Select(f => f.Trim()).Any(f => string.Equals(f, feed, StringComparison.OrdinalIgnoreCase));
        }

        private static string BaseUrl() { return Get("PmsBaseUrl", "").TrimEnd('/'); }

        private static string Hash(string text)
        {
            // Sixteen hex characters are the first 8 bytes of the digest.
            using (var sha1 = SHA1.Create()) return BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").Substring(0, 16).ToLowerInvariant();
        }

        private static string Get(string key, string fallback)
        {
            try { string value = ConfigurationManager.AppSettings[key]; return string.IsNullOrEmpty(value) ? fallback : value; }
            catch { return fallback; }
        }

        private static bool GetBool(string key, bool fallback)
        {
            bool result;
            // Any value other than a case-insensitive "true" or "false" gives the fallback.
            return bool.TryParse(Get(key, ""), out result) ? result : fallback;
        }

        private static int GetInt(string key, int fallback)
        {
            int result;
            return int.TryParse(Get(key, ""), out result) && result > 0 ? result : fallback;
        }

        private static void Log(string message)
        {
            try
            {
                // With no SatinRoot, the log directory is relative to the working directory. Any
                // failure while logging is swallowed.
                string logDir = Path.Combine(Program.SatinRoot ?? "", "log");
                Directory.CreateDirectory(logDir);
                File.AppendAllText(Path.Combine(logDir, "sync-v2-pms.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
            catch { }
        }
    }
}
