/*
 * Reduces an exported row set to the rows the server snapshot does not already hold unchanged.
 * Bookings are compared as whole groups of lines sharing a booking number, using only their
 * last-changed timestamp. The other row kinds go through DiffRows, which keys rows by a fixed set
 * of fields and compares a fixed set of value fields. Output rows are deep clones kept in their
 * original order, and rows lacking a key are left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace IxtaDor
{
    /// <summary>
    /// Compares exported rows with the server snapshot and keeps only the rows that differ
    /// or are missing from the snapshot.
    /// </summary>
    internal static class SnapshotCompare
    {
        /// <summary>
        /// Export lines and snapshot rows name the booking number and timestamp fields differently.
        /// </summary>
        private const string ExportBookingNo = "booking #";
        private const string ExportLastChanged = "last changed";
        private const string SnapshotBookingNo = "booking";
        private const string SnapshotLastChanged = "lastChanged";

        public static JArray DiffBookings(JArray exportLines, JArray snapshot)
        {
            var changed = new JArray();
            if (exportLines == null) return changed;

            var snapshotByBooking = new Dictionary<string, string>();
            if (snapshot != null)
            {
                foreach (JToken token in snapshot)
                {
                    if (!(token is JObject row)) continue;
                    var bn = row[SnapshotBookingNo]?.ToString();
                    if (string.IsNullOrEmpty(bn)) continue;
                    // For duplicate booking numbers in the snapshot the last row wins, and a
                    // missing timestamp is stored as an empty string.
                    snapshotByBooking[bn] = row[SnapshotLastChanged]?.ToString() ?? "";
                }
            }

            // Keeps the first-seen order of booking numbers so the output follows the export;
            // lines without a booking number are never sent.
            var order = new List<string>();
            var grouped = new Dictionary<string, List<JObject>>();
            foreach (JToken token in exportLines)
            {
                if (!(token is JObject row)) continue;
                var bn = row[ExportBookingNo]?.ToString();
                if (string.IsNullOrEmpty(bn)) continue;
                if (!grouped.ContainsKey(bn))
                {
                    grouped[bn] = new List<JObject>();
                    order.Add(bn);
                }
                grouped[bn].Add(row);
            }

            foreach (string bn in order)
            {
                List<JObject> lines = grouped[bn];
                // Takes the ordinal-greatest timestamp among a booking's lines; this picks the
                // latest only when all values share one fixed-width, most-significant-first text
                // format.
                string exportTs = lines.Select(l => l[ExportLastChanged]?.ToString() ?? "")
                                       .OrderByDescending(s => s, StringComparer.Ordinal)
                                       .FirstOrDefault() ?? "";
                // A booking missing from the snapshot, or with a different timestamp, sends all of
                // its lines, not just the edited ones.
                if (!snapshotByBooking.TryGetValue(bn, out string snapshotTs) ||
                    !TimestampsEqual(exportTs, snapshotTs))
                {
                    foreach (JObject line in lines)
                    {
                        changed.Add(line.DeepClone());
                    }
                }
            }

            return changed;
        }

        /// <summary>
        /// Exact text match first, then equal parsed DateTime values, so two differently formatted
        /// texts of the same instant count as unchanged; empty or unparsable text matches only
        /// identical text.
        /// </summary>
        private static bool TimestampsEqual(string a, string b)
        {
            if (a == b) return true;
            return DateTime.TryParse(a, out var da) && DateTime.TryParse(b, out var db) && da == db;
        }

        /// <summary>
        /// Each Keys array identifies a row, and each Values array lists the fields whose change
        /// makes a row count as changed; all other fields are ignored.
        /// </summary>
        private static readonly string[] CalendarKeys = { "site", "date" };
        private static readonly string[] CalendarValues = { "minStay", "stopSell", "cta", "ctd" };

        private static readonly string[] CmRatesKeys = { "site", "cm", "onlineCode", "date" };
        private static readonly string[] CmRatesValues =
        {
            "cmName", "minStay", "rate", "guestsIncluded", "single",
            "extraAdult", "extraChild", "cta", "ctd"
        };

        private static readonly string[] RoomsKeys = { "site", "room #" };
        private static readonly string[] RoomsValues =
        {
            "property", "room type code", "room type name",
            "public room type name", "count in occupancy", "colour abgr"
        };

        private static readonly string[] RoomTypesOnlineKeys = { "site", "online code" };
        private static readonly string[] RoomTypesOnlineValues =
        {
            "isn", "online description", "cm room type category",
            "cm room type meaning", "room count", "static reserve",
            "default rate", "min occupancy", "max occupancy", "min stay"
        };

        public static JArray Diff(JArray local, JArray snapshot)
            => DiffRows(local, snapshot, CalendarKeys, CalendarValues);

        public static JArray DiffCmRates(JArray local, JArray snapshot)
            => DiffRows(local, snapshot, CmRatesKeys, CmRatesValues);

        public static JArray DiffRooms(JArray local, JArray snapshot)
            => DiffRows(local, snapshot, RoomsKeys, RoomsValues);

        public static JArray DiffRoomTypesOnline(JArray local, JArray snapshot)
            => DiffRows(local, snapshot, RoomTypesOnlineKeys, RoomTypesOnlineValues);

        /// <summary>
        /// Returns clones of local rows whose key is absent from the snapshot or whose listed value
        /// fields differ from it. Local rows that are not objects or lack a key field are dropped.
        /// </summary>
        private static JArray DiffRows(JArray local, JArray snapshot, string[] keyFields, string[] valueFields)
        {
            var changed = new JArray();
            if (local == null) return changed;

            Dictionary<string, JObject> map = BuildMap(snapshot, keyFields);
            foreach (JToken token in local)
            {
                if (!(token is JObject row)) continue;
                string key = BuildKey(row, keyFields);
                if (key == null) continue;
                if (!map.TryGetValue(key, out JObject match) || !ValuesEqual(row, match, valueFields))
                {
                    changed.Add(row.DeepClone());
                }
            }
            return changed;
        }

        /// <summary>
        /// Indexes snapshot objects by key; if two rows share a key, the later one replaces the
        /// earlier.
        /// </summary>
        private static Dictionary<string, JObject> BuildMap(JArray array, string[] keyFields)
        {
            var map = new Dictionary<string, JObject>();
            if (array == null) return map;
            foreach (JToken token in array)
            {
                if (!(token is JObject row)) continue;
                string key = BuildKey(row, keyFields);
                if (key != null) map[key] = row;
            }
            return map;
        }

        /// <summary>
        /// Joins the key fields' text with "|"; for example, site "A" and date "D" give "A|D". Any
        /// missing field returns null. A number 1 and a string "1" give the same key text.
        /// </summary>
        private static string BuildKey(JObject row, string[] keyFields)
        {
            var parts = new string[keyFields.Length];
            for (int i = 0; i < keyFields.Length; i++)
            {
                if (!row.TryGetValue(keyFields[i], out JToken t)) return null;
                parts[i] = t.ToString();
            }
            return string.Join("|", parts);
        }

        /// <summary>
        /// A field missing on both sides counts as equal, and missing on one side as different.
        /// Present values must be deeply equal JSON tokens, so unlike the keys, a number and a
        /// string never match here.
        /// </summary>
        private static bool ValuesEqual(JObject local, JObject snapshot, string[] valueFields)
        {
            foreach (string field in valueFields)
            {
                JToken a = local[field];
                JToken b = snapshot[field];
                if (a == null && b == null) continue;
                if (a == null || b == null) return false;
                if (!JToken.DeepEquals(a, b)) return false;
            }
            return true;
        }
    }
}
