/*
 * Turns exported feed rows, which are JSON objects keyed by column header, into the record shapes
 * the PMS v1 API takes. Map picks one mapper by feed prefix. Each mapper walks the rows, skips
 * anything that is not an object or lacks its key fields, and builds a new object with renamed
 * fields. Text, Copy and AddIfPresent do all the field reading. Bookings are the exception to the
 * one-row-one-record pattern: lines that share a booking number are grouped into one reservation,
 * with one room entry per line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace IxtaDor
{
    /// <summary>
    /// Converts exported feed rows into PMS v1 records.
    /// </summary>
    internal static class PmsMapper
    {
        /// <summary>
        /// Column whose value groups booking lines into one reservation; the header text includes
        /// the "#".
        /// </summary>
        private const string ExportBookingNo = "booking #";
        /// <summary>
        /// Single-letter export status codes, matched case-insensitively. A code not listed here
        /// leaves "status" out of the reservation; "O" lines never get this far because MapBookings
        /// drops them first.
        /// </summary>
        private static readonly Dictionary<string, string> Statuses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "B", "confirmed" },
            { "I", "checked_in" },
            { "D", "checked_out" },
            { "C", "cancelled" },
        };

        /// <summary>
        /// The keys are the file-name prefixes chosen by PmsUploader, trailing dashes included. An
        /// unknown feed returns null, which the uploader treats the same as an empty result.
        /// </summary>
        public static JArray Map(string feed, JArray rows)
        {
            switch (feed)
            {
                case "room-types": return MapRoomTypesLocal(rows);
                case "room-types-online": return MapRoomTypesOnline(rows);
                case "rooms": return MapRooms(rows);
                case "bookings-": return MapBookings(rows);
                case "calendar-": return MapCalendar(rows);
                case "cm-rate": return MapCmRates(rows);
                case "out-of-order-": return MapOutOfOrder(rows);
                default: return null;
            }
        }

        /// <summary>
        /// A row needs a non-empty code. The name falls back to "public name" when "internal name"
        /// is missing or empty, and can end up as an empty string.
        /// </summary>
        private static JArray MapRoomTypesLocal(JArray rows)
        {
            var result = new JArray();
            foreach (var token in rows)
            {
                var row = token as JObject;
                if (row == null) continue;
                string code = Text(row, "code");
                if (string.IsNullOrEmpty(code)) continue;

                string name = Text(row, "internal name");
                if (string.IsNullOrEmpty(name)) name = Text(row, "public name");

                var item = new JObject { ["code"] = code, ["name"] = name };
                Copy(row, "site", item, "site");
                Copy(row, "default rate", item, "defaultRate");
                Copy(row, "room count", item, "roomCount");
                Copy(row, "static reserve", item, "reserve");
                Copy(row, "min stay", item, "minStay");
                Copy(row, "isn", item, "sortOrder");
                Copy(row, "count in occupancy", item, "countInOccupancy");
                // AddIfPresent stores the colour as text whatever its JSON type, and skips it when
                // it is blank.
                AddIfPresent(row, "colour abgr", item, "color");
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Keyed by "online code" rather than "code", so a row with only a local code yields
        /// nothing here. Unlike the local variant, it carries no countInOccupancy or color.
        /// </summary>
        private static JArray MapRoomTypesOnline(JArray rows)
        {
            var result = new JArray();
            foreach (var token in rows)
            {
                var row = token as JObject;
                if (row == null) continue;
                string onlineCode = Text(row, "online code");
                if (string.IsNullOrEmpty(onlineCode)) continue;

                var item = new JObject
                {
                    ["code"] = onlineCode,
                    ["name"] = Text(row, "online description"),
                };
                Copy(row, "site", item, "site");
                Copy(row, "default rate", item, "defaultRate");
                Copy(row, "room count", item, "roomCount");
                Copy(row, "static reserve", item, "reserve");
                Copy(row, "min stay", item, "minStay");
                Copy(row, "isn", item, "sortOrder");
                string category = Text(row, "cm room type meaning");
                if (!string.IsNullOrEmpty(category)) item["category"] = category;
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Both the room number and its room type code must be non-empty, or the row is skipped.
        /// </summary>
        private static JArray MapRooms(JArray rows)
        {
            var result = new JArray();
            foreach (var token in rows)
            {
                var row = token as JObject;
                if (row == null) continue;
                string roomNo = Text(row, "room #");
                string roomTypeCode = Text(row, "room type code");
                if (string.IsNullOrEmpty(roomNo) || string.IsNullOrEmpty(roomTypeCode)) continue;

                var item = new JObject { ["roomNo"] = roomNo, ["roomTypeCode"] = roomTypeCode };
                Copy(row, "site", item, "site");
                Copy(row, "count in occupancy", item, "countInOccupancy");
                AddIfPresent(row, "colour abgr", item, "color");
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Works in two passes: group lines by booking number, then build one reservation per
        /// group. The order list keeps reservations in the order their numbers first appear,
        /// because Dictionary enumeration order is not guaranteed. For example, lines A, B, A give
        /// reservation A with two rooms, then B with one.
        /// </summary>
        private static JArray MapBookings(JArray lines)
        {
            var order = new List<string>();
            var groups = new Dictionary<string, List<JObject>>();
            foreach (var token in lines)
            {
                var line = token as JObject;
                // Lines with status "O" are dropped before grouping. A booking whose lines are all
                // "O" disappears, and a mixed booking keeps only its other lines as rooms.
                if (line == null || string.Equals(Text(line, "status"), "O", StringComparison.OrdinalIgnoreCase)) continue;
                string refNo = Text(line, ExportBookingNo);
                if (string.IsNullOrEmpty(refNo)) continue;
                if (!groups.ContainsKey(refNo)) { groups[refNo] = new List<JObject>(); order.Add(refNo); }
                groups[refNo].Add(line);
            }

            var reservations = new JArray();
            foreach (string refNo in order)
            {
                var lineGroup = groups[refNo];
                // Site, guest, status, company, agent and debtor all come from the first kept line
                // only. Later lines add only rooms and can widen the arrival/departure span.
                var first = lineGroup[0];
                var roomArray = new JArray();
                foreach (var line in lineGroup)
                {
                    var room = new JObject();
                    // Prefers the online room type and falls back to the local one; when both are
                    // empty the room has no roomTypeCode.
                    string candidateRoomType = Text(line, "online room type 1");
                    if (string.IsNullOrEmpty(candidateRoomType)) candidateRoomType = Text(line, "room type");
                    if (!string.IsNullOrEmpty(candidateRoomType)) room["roomTypeCode"] = candidateRoomType;
                    Copy(line, "room", room, "roomNo");
                    Copy(line, "arrive", room, "arrival");
                    Copy(line, "depart", room, "departure");
                    Copy(line, "adults", room, "adults");
                    Copy(line, "children", room, "children");
                    Copy(line, "infants", room, "infants");
                    var roomGuest = Guest(line);
                    if (roomGuest.HasValues) room["guest"] = roomGuest;
                    roomArray.Add(room);
                }

                var item = new JObject { ["referenceNo"] = refNo };
                Copy(first, "site", item, "site");
                // Uses ordinal string order, so the result is the true earliest arrival and latest
                // departure only when the text sorts like the date, for example zero-padded with
                // the year first.
                string arrival = MinText(lineGroup, "arrive");
                string departure = MaxText(lineGroup, "depart");
                if (!string.IsNullOrEmpty(arrival)) item["arrival"] = arrival;
                if (!string.IsNullOrEmpty(departure)) item["departure"] = departure;
                var guest = Guest(first);
                if (guest.HasValues) item["guest"] = guest;
                string status;
                // A missing status reads as "", which is not a key, so the reservation simply has
                // no status.
                if (Statuses.TryGetValue(Text(first, "status"), out status)) item["status"] = status;
                AddIfPresent(first, "company", item, "companyName");
                AddIfPresent(first, "agent", item, "agentCode");
                AddIfPresent(first, "debtor", item, "debtorCode");
                item["rooms"] = roomArray;
                reservations.Add(item);
            }
            return reservations;
        }

        /// <summary>
        /// Returns an empty object when none of the fields are present; callers check HasValues
        /// before attaching it.
        /// </summary>
        private static JObject Guest(JObject line)
        {
            var guest = new JObject();
            AddIfPresent(line, "first name", guest, "firstName");
            AddIfPresent(line, "last name", guest, "lastName");
            AddIfPresent(line, "email", guest, "email");
            AddIfPresent(line, "mobile phone", guest, "mobile");
            AddIfPresent(line, "home phone", guest, "phone");
            AddIfPresent(line, "locality", guest, "city");
            return guest;
        }

        /// <summary>
        /// The only required column is "date". Its columns already use the output names and are
        /// copied with their JSON types unchanged.
        /// </summary>
        private static JArray MapCalendar(JArray rows)
        {
            var result = new JArray();
            foreach (var token in rows)
            {
                var row = token as JObject;
                if (row == null || string.IsNullOrEmpty(Text(row, "date"))) continue;
                var item = new JObject();
                Copy(row, "site", item, "site");
                Copy(row, "date", item, "date");
                Copy(row, "minStay", item, "minStay");
                Copy(row, "stopSell", item, "stopSell");
                Copy(row, "cta", item, "cta");
                Copy(row, "ctd", item, "ctd");
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// A record needs onlineCode, date and a non-null rate. The rate token is cloned, so a
        /// numeric rate stays numeric, and "single" is renamed to singleRate.
        /// </summary>
        private static JArray MapCmRates(JArray rows)
        {
            var result = new JArray();
            foreach (var token in rows)
            {
                var row = token as JObject;
                if (row == null) continue;
                string onlineCode = Text(row, "onlineCode");
                string date = Text(row, "date");
                JToken rate;
                // Only a missing or JSON-null rate is rejected, so a rate of 0 or an empty string
                // still produces a record.
                bool hasRate = row.TryGetValue("rate", out rate) && rate.Type != JTokenType.Null;
                if (string.IsNullOrEmpty(onlineCode) || string.IsNullOrEmpty(date) || !hasRate) continue;

                var item = new JObject { ["roomTypeCode"] = onlineCode, ["date"] = date, ["rate"] = rate.DeepClone() };
                Copy(row, "site", item, "site");
                Copy(row, "single", item, "singleRate");
                Copy(row, "extraAdult", item, "extraAdult");
                Copy(row, "extraChild", item, "extraChild");
                Copy(row, "guestsIncluded", item, "guestsIncluded");
                Copy(row, "minStay", item, "minStay");
                Copy(row, "cta", item, "cta");
                Copy(row, "ctd", item, "ctd");
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Room, from and to are all required; "from" and "to" become startDate and endDate as
        /// text.
        /// </summary>
        private static JArray MapOutOfOrder(JArray rows)
        {
            var result = new JArray();
            foreach (var token in rows)
            {
                var row = token as JObject;
                if (row == null) continue;
                string roomNo = Text(row, "room");
                string from = Text(row, "from");
                string until = Text(row, "to");
                if (string.IsNullOrEmpty(roomNo) || string.IsNullOrEmpty(from) || string.IsNullOrEmpty(until)) continue;

                var item = new JObject { ["roomNo"] = roomNo, ["startDate"] = from, ["endDate"] = until };
                Copy(row, "site", item, "site");
                AddIfPresent(row, "room type", item, "roomTypeCode");
                AddIfPresent(row, "reason", item, "reason");
                AddIfPresent(row, "operator", item, "operator");
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Returns "" for a null row, a missing field or a JSON null, so callers only ever test for
        /// emptiness. Any other token is returned as its ToString text.
        /// </summary>
        private static string Text(JObject row, string field)
        {
            JToken value;
            if (row == null || !row.TryGetValue(field, out value) || value.Type == JTokenType.Null) return "";
            return value.ToString();
        }

        /// <summary>
        /// Clones the token so the record owns its own copy and keeps the source JSON type. Missing
        /// fields and nulls are skipped, so the output omits the key rather than holding null; an
        /// empty string is still copied.
        /// </summary>
        private static void Copy(JObject from, string fromField, JObject to, string toField)
        {
            JToken value;
            if (from.TryGetValue(fromField, out value) && value.Type != JTokenType.Null) to[toField] = value.DeepClone();
        }

        /// <summary>
        /// Unlike Copy, this always stores text and also drops empty or whitespace-only values.
        /// </summary>
        private static void AddIfPresent(JObject from, string fromField, JObject to, string toField)
        {
            string value = Text(from, fromField);
            if (!string.IsNullOrWhiteSpace(value)) to[toField] = value;
        }

        /// <summary>
        /// Returns "" when no row has a value, because FirstOrDefault gives null and ?? replaces
        /// it.
        /// </summary>
        private static string MinText(List<JObject> rows, string field)
        {
            return rows.Select(r => Text(r, field)).Where(v => !string.IsNullOrEmpty(v)).OrderBy(v => v, StringComparer.Ordinal).FirstOrDefault() ?? "";
        }

        private static string MaxText(List<JObject> rows, string field)
        {
            return rows.Select(r => Text(r, field)).Where(v => !string.IsNullOrEmpty(v)).OrderByDescending(v => v, StringComparer.Ordinal).FirstOrDefault() ?? "";
        }
    }
}
