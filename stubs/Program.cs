// Stand-in for the two servers the program talks to, which can't be had here: the central sync
// server (http://127.0.0.1:8110) and the PMS v1 API (http://127.0.0.1:8111). It keeps what it is
// sent in memory and builds the calendar and bookings snapshots from it.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace IxtaDor.Stubs
{
    internal static class Program
    {
        private const int SyncPort = 8110;
        private const int PmsPort = 8111;

        private static readonly string[] SyncRoutes =
        {
            "/property", "/rate", "/roomTypeLocal", "/roomType", "/rooms", "/bulkRates", "/availability/calendar/setup",
            "/bookings/v2", "/availability/calendar/v2", "/availability/outOfOrder"
        };

        private static readonly string[] PmsModules = { "room-types", "rooms", "bookings", "calendar", "cm-rates", "out-of-order" };

        // site -> "site|date" -> latest calendar row
        private static readonly Dictionary<string, Dictionary<string, JsonNode>> Calendar = new Dictionary<string, Dictionary<string, JsonNode>>();
        // site -> booking # -> newest "last changed"
        private static readonly Dictionary<string, Dictionary<string, string>> Bookings = new Dictionary<string, Dictionary<string, string>>();
        private static readonly HashSet<string> IdempotencyKeys = new HashSet<string>();

        private static void Main()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + SyncPort + "/");
            // The program names the sync server as localhost, and the listener matches on the Host header.
            listener.Prefixes.Add("http://localhost:" + SyncPort + "/");
            listener.Prefixes.Add("http://127.0.0.1:" + PmsPort + "/");
            listener.Start();
            Console.WriteLine("Stand-ins listening: sync server on 127.0.0.1:" + SyncPort + ", PMS v1 on 127.0.0.1:" + PmsPort);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                int status;
                string body;
                try
                {
                    (status, body) = context.Request.Url.Port == PmsPort ? HandlePms(context.Request) : HandleSync(context.Request);
                }
                catch (Exception ex)
                {
                    (status, body) = (400, Error("bad_request", ex.Message));
                }
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url + " -> " + status + " " + body);
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private static (int, string) HandleSync(HttpListenerRequest request)
        {
            string path = request.Url.AbsolutePath;
            if (request.HttpMethod == "GET" && path.StartsWith("/snapshots/"))
            {
                // /snapshots/{site}/snapshot-{site}-{function}.json
                string[] parts = path.Split('/');
                if (parts.Length != 4) return (404, Error("not_found", path));
                string site = parts[2];
                JsonArray snapshot = null;
                if (parts[3] == "snapshot-" + site + "-calendar.json" && Calendar.TryGetValue(site, out var rows))
                {
                    snapshot = new JsonArray(rows.Values.Select(r => r.DeepClone()).ToArray());
                }
                else if (parts[3] == "snapshot-" + site + "-bookings.json" && Bookings.TryGetValue(site, out var bookings))
                {
                    snapshot = new JsonArray(bookings.Select(b => (JsonNode)new JsonObject { ["booking"] = b.Key, ["lastChanged"] = b.Value }).ToArray());
                }
                return snapshot == null ? (404, Error("not_found", "no snapshot at " + path)) : (200, snapshot.ToJsonString());
            }
            if (request.HttpMethod != "POST" || !SyncRoutes.Contains(path)) return (404, Error("not_found", path));

            if (!(ReadJson(request) is JsonObject payload) || !(payload["data"] is JsonArray data))
            {
                return (400, Error("bad_request", "expected {\"data\": [...]}"));
            }

            foreach (JsonObject row in data.OfType<JsonObject>())
            {
                string site = row["site"]?.ToString();
                if (string.IsNullOrEmpty(site)) continue;
                if (path.StartsWith("/availability/calendar/") && row["date"] != null)
                {
                    Table(Calendar, site)[site + "|" + row["date"]] = row.DeepClone();
                }
                else if (path == "/bookings/v2" && row["booking #"] != null)
                {
                    var bookings = Table(Bookings, site);
                    string booking = row["booking #"].ToString();
                    string changed = row["last changed"]?.ToString() ?? "";
                    if (!bookings.TryGetValue(booking, out string newest) || string.CompareOrdinal(changed, newest) > 0)
                    {
                        bookings[booking] = changed;
                    }
                }
            }
            var answer = new JsonObject { ["route"] = path, ["rows"] = data.Count, ["isSetup"] = payload["isSetup"]?.DeepClone() };
            return (200, answer.ToJsonString());
        }

        private static (int, string) HandlePms(HttpListenerRequest request)
        {
            string path = request.Url.AbsolutePath;
            string module = path.StartsWith("/api/v1/") ? path.Substring("/api/v1/".Length) : null;
            if (request.HttpMethod != "POST" || !PmsModules.Contains(module)) return (404, Error("not_found", path));
            if (string.IsNullOrEmpty(request.Headers["X-API-KEY"])) return (401, Error("unauthorized", "missing X-API-KEY"));

            if (!(ReadJson(request) is JsonArray records)) return (400, Error("bad_request", "expected a JSON array of records"));

            string key = request.Headers["Idempotency-Key"];
            bool replay = !string.IsNullOrEmpty(key) && !IdempotencyKeys.Add(key);
            var answer = new JsonObject
            {
                ["status"] = "ok",
                ["action"] = replay ? "replayed" : "created",
                ["message"] = replay ? "batch already taken" : records.Count + " " + module + " record(s) taken",
                ["summary"] = new JsonObject { ["received"] = records.Count, ["taken"] = replay ? 0 : records.Count }
            };
            return (200, answer.ToJsonString());
        }

        /// <summary>The request body as JSON, decompressed first when it is sent gzip-encoded.</summary>
        private static JsonNode ReadJson(HttpListenerRequest request)
        {
            Stream stream = request.InputStream;
            if (string.Equals(request.Headers["Content-Encoding"], "gzip", StringComparison.OrdinalIgnoreCase))
            {
                stream = new GZipStream(stream, CompressionMode.Decompress);
            }
            using (var reader = new StreamReader(stream, Encoding.UTF8)) return JsonNode.Parse(reader.ReadToEnd());
        }

        private static T Table<T>(Dictionary<string, T> tables, string name) where T : new()
        {
            if (!tables.TryGetValue(name, out T table)) tables[name] = table = new T();
            return table;
        }

        private static string Error(string code, string message)
        {
            return new JsonObject { ["status"] = "error", ["error_code"] = code, ["message"] = message }.ToJsonString();
        }
    }
}
