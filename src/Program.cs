/*
 * Runs a file sync against a central HTTP API, driven by a `path=` argument. Main first calls
 * CheckSetupAsync, which posts each one-time setup JSON file from the cm-setup folder whose flag
 * in satin-site-meta.json is not yet true, and flips that flag after each successful post. Main
 * then repeats GetFiles for as long as it archives something. GetFiles picks the newest export
 * file per name prefix in sync-v2, sends it through SendDataAsync, and moves every top-level file
 * into sync-v2/archive. For calendar and booking uploads, SendDataAsync first downloads a server
 * snapshot and ships only the rows that SnapshotCompare reports as changed.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace IxtaDor
{
    internal class Program
    {
        /// <summary>
        /// The sync-v2 folder under the root; GetFiles scans only its top level and archives into
        /// its archive subfolder.
        /// </summary>
        private static string SyncPath { get; set; }

        /// <summary>
        /// Root folder from the path argument; the cm-setup folder, the setup meta file and
        /// log/sync-v2.txt are all resolved under it.
        /// </summary>
        private static string SatinPath { get; set; }

        /// <summary>
        /// Read-only view of the root folder for code outside this class.
        /// </summary>
        public static string SatinRoot => SatinPath;

        private static int Process { get; set; }

        private static string LogPath { get; set; }

        private static readonly string SetupFolder = "cm-setup";

        private static string FileData { get; set; }

        /// <summary>
        /// A single client shared by every setup POST, data POST and snapshot GET, each limited to
        /// five minutes.
        /// </summary>
        private static HttpClient client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

        /// <summary>
        /// Encodes the text as UTF-8 and gzips it into a byte array, used only for the
        /// availabilitySetup payload.
        /// </summary>
        public static byte[] CompressString(string data)
        {
            byte[] dataBytes = Encoding.UTF8.GetBytes(data);
            using (var memoryStream = new MemoryStream())
            {
                using (var gzipStream = new GZipStream(memoryStream, CompressionMode.Compress))
                {
                    gzipStream.Write(dataBytes, 0, dataBytes.Length);
                }
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// Posts setup content and throws on any non-success status, carrying the response body in
        /// the message. On success it rereads satin-site-meta.json, sets the given flag to true and
        /// writes the file back, so a step is marked done only after the server accepted it.
        /// </summary>
        private async static Task MakeApiRequestAsync(HttpContent content, Uri apiUrl, string propertyName)
        {
            WriteLog("Inside MakeApiRequestAsync");
            HttpResponseMessage response = await client.PostAsync(apiUrl, content);

            if (!response.IsSuccessStatusCode)
            {
                string responseContent = await response.Content.ReadAsStringAsync();
                WriteLog($"Error: {response.StatusCode}");
                throw new Exception("API request failed: " + responseContent);
            }

            JObject jsonObject = JObject.Parse(File.ReadAllText(Path.Combine(SatinPath, SetupFolder, "satin-site-meta.json")));
            jsonObject[propertyName] = true;
            File.WriteAllText(Path.Combine(SatinPath, SetupFolder, "satin-site-meta.json"), jsonObject.ToString());

            Console.WriteLine(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Loads one setup file from cm-setup and posts it as {"data": rows, "isSetup": true} to
        /// the base URL plus the endpoint. A single JSON object is wrapped into a one-element
        /// array; any other top-level token throws.
        /// </summary>
        private async static Task HandlePropertyAsync(string propertyName, string jsonFilePath, string apiEndPoint)
        {
            JToken jsonObject = JToken.Parse(File.ReadAllText(Path.Combine(SatinPath, SetupFolder, jsonFilePath)));

            JArray rows;

            if (jsonObject is JObject)
            {
                rows = new JArray { jsonObject };
            }
            else if (jsonObject is JArray)
            {
                rows = (JArray)jsonObject;
            }
            else
            {
                throw new InvalidOperationException("The JSON data is neither an object nor an array.");
            }

            var payload = new JObject
            {
                ["data"] = rows,
                ["isSetup"] = true
            };

            Uri apiUrl = new Uri(GetBaseUrl() + apiEndPoint);

            // Only availabilitySetup is sent gzip-compressed as raw bytes; every other step is
            // sent as UTF-8 JSON text.
            using (var content = propertyName == "availabilitySetup"
                ? (HttpContent)new ByteArrayContent(CompressString(payload.ToString()))
                : new StringContent(payload.ToString(), Encoding.UTF8, "application/json"))
            {
                // Both kinds of content end up with the content type application/json and no
                // charset parameter; the gzip body additionally declares Content-Encoding gzip so
                // the server can decompress it.
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                if (propertyName == "availabilitySetup")
                {
                    content.Headers.ContentEncoding.Add("gzip");
                }

                await MakeApiRequestAsync(content, apiUrl, propertyName);
            }
        }

        /// <summary>
        /// Creates the setup meta file with every flag false if it is missing, then runs the setup
        /// steps in the fixed order below. Any exception, from a missing setup file or a failed
        /// request, ends the loop and is only logged. Later steps are then skipped, and the next
        /// run resumes at the first flag still false.
        /// </summary>
        private async static Task CheckSetupAsync()
        {
            try
            {
                string jsonFilePath = Path.Combine(SatinPath, SetupFolder, "satin-site-meta.json");
                if (!File.Exists(jsonFilePath))
                {
                    var jo = new JObject(
                                new JProperty("siteId", false),
                                new JProperty("ratePlans", false),
                                new JProperty("roomTypesLocal", false),
                                new JProperty("roomTypesOnline", false),
                                new JProperty("availabilitySetup", false),
                                new JProperty("rooms", false),
                                new JProperty("calendarSetup", false));
                    File.WriteAllText(jsonFilePath, jo.ToString());
                }
                JObject setupJson = JObject.Parse(File.ReadAllText(jsonFilePath));

                var setupChecks = new[]
                {
                    ("siteId", "satin-site-id.json", "/property"),
                    ("ratePlans", "satin-rates.json", "/rate"),
                    ("roomTypesLocal", "satin-room-types.json", "/roomTypeLocal"),
                    ("roomTypesOnline", "satin-room-types-online.json", "/roomType"),
                    ("rooms", "satin-rooms.json", "/rooms"),
                    ("availabilitySetup", "cm-rates.json", "/bulkRates"),
                    ("calendarSetup", "calendar.json", "/availability/calendar/setup")
                };

                foreach (var (name, file, endpoint) in setupChecks)
                {
                    // A flag that is absent or false both count as not done, so deleting a key
                    // from the meta file forces that step to be sent again.
                    if (!setupJson.TryGetValue(name, out JToken token) || !token.Value<bool>())
                    {
                        await HandlePropertyAsync(name, file, endpoint).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog(ex.Message);
            }
        }

        private async static Task<bool> GetFiles()
        {
            try
            {
                string archivePath = Path.Combine(SyncPath, "archive");
                Directory.CreateDirectory(archivePath);

                string[] allFiles = Directory.GetFiles(SyncPath, "*.*", SearchOption.TopDirectoryOnly);

                if (allFiles.Length == 0)
                {
                    return false;
                }

                // Keeps only files with a known prefix. A room-types-online file also matches the
                // room-types prefix; GetMostRecentFiles sorts it into the right group because it
                // checks the online prefix first.
                Dictionary<string, KeyValuePair<string, string>> filesGroupedByFilePattern = GetMostRecentFiles(
                    allFiles.Where(f =>
                        Path.GetFileName(f).StartsWith("room-types-online") ||
                        Path.GetFileName(f).StartsWith("room-types") ||
                        Path.GetFileName(f).StartsWith("bookings-") ||
                        Path.GetFileName(f).StartsWith("cm-rate") ||
                        Path.GetFileName(f).StartsWith("rooms") ||
                        Path.GetFileName(f).StartsWith("out-of-order-") ||
                        Path.GetFileName(f).StartsWith("calendar-")
                    ).ToArray(),
                    new[] { "room-types-online", "room-types", "bookings-", "out-of-order-", "cm-rate", "rooms", "calendar-" }
                );

                // Null means grouping failed and was already logged; nothing is sent, but the
                // archiving below still runs.
                if (filesGroupedByFilePattern != null)
                {
                    // SendDataAsync catches and logs its own errors, so one failed upload does not
                    // stop the other prefixes.
                    foreach (var entry in filesGroupedByFilePattern.Values)
                    {
                        await SendDataAsync(entry.Key, entry.Value);
                    }
                }

                int archivedCount = 0;
                // Moves every top-level file, including older files of a prefix and files with no
                // known prefix, so each export is sent at most once.
                foreach (string filePath in allFiles)
                {
                    try
                    {
                        string fileName = Path.GetFileName(filePath);
                        string destFile = Path.Combine(archivePath, fileName);
                        // An existing archive copy with the same name is deleted first, because
                        // File.Move does not overwrite.
                        if (File.Exists(destFile))
                        {
                            File.Delete(destFile);
                        }
                        File.Move(filePath, destFile);
                        archivedCount++;
                    }
                    catch (Exception ex)
                    {
                        WriteLog("Archive error for " + Path.GetFileName(filePath) + ": " + ex.Message);
                    }
                }
                // True only if at least one file moved, which makes Main scan the folder again; a
                // folder that empties, or files that cannot be moved, end the loop.
                return archivedCount > 0;
            }
            catch (Exception ex)
            {
                WriteLog(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Groups files by prefix and keeps, for each group, the file with the latest last-write
        /// time, paired with its upload URL. Any exception, including an unknown prefix in
        /// GetApiUrl, is logged and returns null.
        /// </summary>
        private static Dictionary<string, KeyValuePair<string, string>> GetMostRecentFiles(string[] files, string[] patterns)
        {
            try
            {
                // The first prefix in list order wins. For example, room-types-online-x.json gets
                // "room-types-online", not "room-types", because that prefix comes first in the
                // array.
                var filesGroupedByPattern = files.GroupBy(f => patterns.FirstOrDefault(p => Path.GetFileName(f).StartsWith(p)));

                var latestFilePerPattern = new Dictionary<string, KeyValuePair<string, string>>();

                foreach (var patternGroup in filesGroupedByPattern)
                {
                    string pattern = patternGroup.Key;
                    string latestFile = patternGroup
                        .OrderByDescending(f => File.GetLastWriteTime(f))
                        .FirstOrDefault();

                    if (latestFile != null)
                    {
                        string apiUrl = GetApiUrl(pattern);
                        latestFilePerPattern[pattern] = new KeyValuePair<string, string>(apiUrl, latestFile);
                    }
                }

                return latestFilePerPattern;
            }
            catch (Exception ex)
            {
                WriteLog(ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Base URL for the central server; reads the isLocal config key.
        /// </summary>
        private static string GetBaseUrl()
        {
            bool isLocal;
            try
            {
                // A missing key makes Convert.ToBoolean return false, and text that is not a
                // boolean throws and also falls back to false, so only a true value selects the
                // localhost server.
                isLocal = Convert.ToBoolean(ConfigurationManager.AppSettings["isLocal"]);
            }
            catch
            {
                isLocal = false;
            }
            return isLocal ? "http://localhost:8110" : "https://api.sync-host.example";
        }

        private static string GetSnapshotBaseUrl() => GetBaseUrl() + "/snapshots";

        /// <summary>
        /// Snapshot for a given (site, function). A missing snapshot yields an empty array,
        /// so every local row counts as changed.
        /// </summary>
        private static async Task<JArray> DownloadSnapshotAsync(string site, string function)
        {
            // For example, site 12 and function calendar request
            // <base>/snapshots/12/snapshot-12-calendar.json.
            string url = GetSnapshotBaseUrl() + "/" + site + "/snapshot-" + site + "-" + function + ".json";
            HttpResponseMessage response = await client.GetAsync(url);
            // No snapshot yet means nothing is known on the server, so an empty array makes every
            // local row count as changed.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return new JArray();
            }
            // Any other failure status throws here; SendDataAsync's outer catch then logs it and
            // skips both the upload and the PMS step for that file.
            response.EnsureSuccessStatusCode();
            string body = await response.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(body)) return new JArray();
            JToken token = JToken.Parse(body);
            if (token is JArray arr) return arr;
            // A single object is treated as a one-row snapshot; scalars or null give an empty
            // array.
            if (token is JObject obj) return new JArray { obj };
            return new JArray();
        }

        /// <summary>
        /// Maps a file-name prefix to its upload endpoint on the current base URL; any other prefix
        /// throws.
        /// </summary>
        private static string GetApiUrl(string pattern)
        {
            string baseUrl = GetBaseUrl();
            switch (pattern)
            {
                case "bookings-":
                    return baseUrl + "/bookings/v2";
                case "cm-rate":
                    return baseUrl + "/bulkRates";
                case "rooms":
                    return baseUrl + "/rooms";
                case "calendar-":
                    return baseUrl + "/availability/calendar/v2";
                case "out-of-order-":
                    return baseUrl + "/availability/outOfOrder";
                case "room-types-online":
                    return baseUrl + "/roomType";
                case "room-types":
                    return baseUrl + "/roomTypeLocal";
            }

            throw new Exception("Unknown pattern: " + pattern);
        }

        /// <summary>
        /// The snapshot function name for an upload endpoint, or null when no snapshot
        /// comparison applies to it.
        /// </summary>
        private static string GetSnapshotFunction(string apiUrl)
        {
            if (apiUrl.EndsWith("/availability/calendar/v2")) return "calendar";
            if (apiUrl.EndsWith("/bookings/v2")) return "bookings";
            return null;
        }

        /// <summary>
        /// Picks the comparison rules for a snapshot function: calendar rows are keyed by site and
        /// date, bookings are compared per booking timestamp.
        /// </summary>
        private static JArray DiffForFunction(string function, JArray local, JArray snapshot)
        {
            switch (function)
            {
                case "calendar":
                    return SnapshotCompare.Diff(local, snapshot);
                case "bookings":
                    return SnapshotCompare.DiffBookings(local, snapshot);
            }

            throw new Exception("No compare for function: " + function);
        }

        /// <summary>
        /// Uploads one export file as {"data": rows, "isSetup": false}. For calendar and bookings
        /// endpoints, it first reduces the rows to those that differ from the server snapshot. All
        /// errors are logged rather than thrown, so the caller always goes on to archive.
        /// </summary>
        private async static Task SendDataAsync(string apiUrl, string filePath)
        {
            try
            {
                if (!string.IsNullOrEmpty(filePath))
                {
                    JToken jsonObject = JToken.Parse(File.ReadAllText(filePath));

                    JArray rows;

                    if (jsonObject is JObject)
                    {
                        rows = new JArray { jsonObject };

                    }
                    else if (jsonObject is JArray)
                    {
                        rows = (JArray)jsonObject;
                    }
                    else
                    {
                        throw new InvalidOperationException("The JSON data is neither an object nor an array.");
                    }

                    // Compare with the server snapshot and ship only rows that differ.
                    string function = GetSnapshotFunction(apiUrl);
                    if (function != null)
                    {
                        // The site comes from the first row only; if it is missing, no snapshot is
                        // fetched and all rows are uploaded.
                        string site = (rows.FirstOrDefault() as JObject)?["site"]?.ToString();
                        if (!string.IsNullOrEmpty(site))
                        {
                            JArray snapshot = await DownloadSnapshotAsync(site, function).ConfigureAwait(false);
                            rows = DiffForFunction(function, rows, snapshot);

                            // When nothing differs, the method returns before both the POST and
                            // the PMS upload.
                            if (rows.Count == 0)
                            {
                                Console.WriteLine("No " + function + " changes for site " + site + "; skipping upload.");
                                return;
                            }
                        }
                    }

                    JObject jsonObjectContent = new JObject
                    {
                        ["data"] = rows,
                        ["isSetup"] = false
                    };

                    using (var content = new StringContent(jsonObjectContent.ToString(), Encoding.UTF8, "application/json"))
                    {
                        // A failed POST is only logged here, so execution still reaches the PMS
                        // step below.
                        try
                        {
                            HttpResponseMessage response = await client.PostAsync(apiUrl, content);
                            response.EnsureSuccessStatusCode();

                            string responseContent = await response.Content.ReadAsStringAsync();
                            Console.WriteLine(responseContent);
                        }
                        catch (Exception ex)
                        {
                            WriteLog(ex.Message);
                        }
                    }

                    // Receives the original file path and the rows actually posted, which after a
                    // diff may be a subset of the file.
                    await PmsUploader.TrySendAsync(filePath, rows);
                }
            }
            catch (Exception ex)
            {
                WriteLog(ex.Message);
            }
        }

        /// <summary>
        /// Appends to log/sync-v2.txt under the root. A string becomes one timestamped line; a
        /// generic Dictionary becomes one timestamped key=value line per entry. Any other type
        /// writes an empty entry.
        /// </summary>
        private static void WriteLog(object obj)
        {
            string logFilePath = Path.Combine(SatinPath, "log/sync-v2.txt");

            bool isString = obj.GetType() == typeof(string);
            string s = "";
            Type type = obj.GetType();
            if (isString)
            {
                s = string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}", DateTime.Now, obj);
            }
            else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                foreach (System.Collections.DictionaryEntry pair in (System.Collections.IDictionary)obj)
                {
                    s += string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}={2}\n", DateTime.Now, pair.Key, pair.Value);
                }
            }

            if (!File.Exists(logFilePath))
            {
                using (var sw = File.CreateText(logFilePath))
                {
                    sw.Write(s + "\n");
                }
            }
            else
            {
                // Appended entries are prefixed with a newline, so entries after the first are
                // separated by a blank line.
                using (var sw = File.AppendText(logFilePath))
                {
                    sw.Write("\n" + s + "\n");
                }
            }
        }

        /// <summary>
        /// Expects arguments as key=value pairs; a later duplicate key overwrites an earlier one.
        /// Without an existing `path` directory, it only prints a message and does nothing else.
        /// </summary>
        private static void Main(string[] args)
        {
            var keyValuePairs = new Dictionary<string, string>();

            for (int i = 0; i < args.Length; i++)
            {
                var splitArg = args[i].Split('=');
                keyValuePairs[splitArg[0]] = splitArg[1];
            }

            if (keyValuePairs.ContainsKey("path") && Directory.Exists(keyValuePairs["path"]))
            {
                SatinPath = keyValuePairs["path"];
                SyncPath = Path.Combine(keyValuePairs["path"], "sync-v2");
                Process = keyValuePairs.ContainsKey("process") ? Convert.ToInt32(keyValuePairs["process"]) : 0;
                // Setup runs once and to completion before any export file is processed.
                CheckSetupAsync().GetAwaiter().GetResult();

                // Repeats passes until a pass archives nothing, so files written during one pass
                // are picked up by the next.
                while (GetFiles().GetAwaiter().GetResult())
                {
                }
            }
            else
            {
                Console.WriteLine("The 'path' argument is missing. Please provide the 'path' argument and try again.");
            }
        }
    }

    internal class FileStackProp
    {
        public DateTime RecentWrite { get; set; }

        public FileInfo RecentFile { get; set; }
    }
}
