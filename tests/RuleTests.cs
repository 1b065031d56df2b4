/*
 * Checks the rules that need no server, using hand-built JSON: which exported rows differ from a
 * snapshot, and how each feed's rows become PMS v1 records. Each case lists, in order, the rows
 * that must come out, so the examples show which inputs are kept, merged or dropped.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IxtaDor.Tests
{
    /// <summary>The snapshot diff and the PMS v1 mapping that the sync and mirror jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void CalendarDiffKeepsChangedAndMissingRowsAndDropsRowsWithoutAKey()
        {
            var snapshot = JArray.Parse("[{\"site\":\"1\",\"date\":\"2026-12-20\",\"minStay\":1,\"cta\":false},{\"site\":\"1\",\"date\":\"2026-12-21\",\"minStay\":1}]");
            var local = JArray.Parse("[{\"site\":\"1\",\"date\":\"2026-12-20\",\"minStay\":1,\"cta\":false,\"note\":\"x\"},{\"site\":\"1\",\"date\":\"2026-12-21\",\"minStay\":2},"
                + "{\"site\":\"1\",\"date\":\"2026-12-22\",\"minStay\":1},{\"site\":\"1\",\"minStay\":5}]");

            // Rows are keyed by site and date. The 20th matches the snapshot despite the extra
            // note field, the 21st differs in minStay, and the 22nd is not in the snapshot. The
            // row with no date is dropped, which leaves the 21st and the 22nd.
            JArray changed = SnapshotCompare.Diff(local, snapshot);

            Assert.Equal(new[] { "2026-12-21", "2026-12-22" }, changed.Select(r => (string)r["date"]));
        }

        [Fact]
        public void BookingDiffSendsABookingWholeWhenItsNewestChangeDiffers()
        {
            var snapshot = JArray.Parse("[{\"booking\":\"B1\",\"lastChanged\":\"2026-12-01T10:00:00\"},{\"booking\":\"B2\",\"lastChanged\":\"2026-12-03T08:00:00.000\"}]");
            var export = JArray.Parse("[{\"booking #\":\"B1\",\"last changed\":\"2026-12-01T10:00:00\",\"room\":\"1\"},{\"booking #\":\"B2\",\"last changed\":\"2026-12-03T08:00:00\"},"
                + "{\"booking #\":\"B1\",\"last changed\":\"2026-12-02T09:00:00\",\"room\":\"2\"},{\"booking #\":\"B3\",\"last changed\":\"2026-12-04T08:00:00\"}]");

            // B1's newest change, 12-02 09:00, differs from the snapshot's 12-01 10:00, so both B1
            // lines come out in export order. B2's 08:00:00 counts as equal to 08:00:00.000, so
            // times are compared as times, not as text. B3 is not in the snapshot and comes out
            // with no room, giving B3/.
            JArray changed = SnapshotCompare.DiffBookings(export, snapshot);

            Assert.Equal(new[] { "B1/1", "B1/2", "B3/" }, changed.Select(r => r["booking #"] + "/" + r["room"]));
        }

        /// <summary>
        /// Each case gives a feed, a full row, a row that lacks or nulls a required field, and the
        /// single record the full row must map to. Null counts as missing (calendar date, cm-rate
        /// rate) while a rate of 0 is kept, colour 255 becomes the string "255", and a blank
        /// out-of-order reason is left out.
        /// </summary>
        [Theory]
        [InlineData("room-types", "{\"site\":\"1\",\"code\":\"DBL\",\"public name\":\"Double\",\"colour abgr\":255}", "{\"site\":\"1\"}",
            "{\"code\":\"DBL\",\"name\":\"Double\",\"site\":\"1\",\"color\":\"255\"}")]
        [InlineData("room-types-online", "{\"online code\":\"DBL-O\",\"online description\":\"Double\",\"cm room type meaning\":\"double\"}", "{\"online description\":\"x\"}",
            "{\"code\":\"DBL-O\",\"name\":\"Double\",\"category\":\"double\"}")]
        [InlineData("rooms", "{\"room #\":\"101\",\"room type code\":\"DBL\"}", "{\"room #\":\"102\"}",
            "{\"roomNo\":\"101\",\"roomTypeCode\":\"DBL\"}")]
        [InlineData("calendar-", "{\"site\":\"1\",\"date\":\"2026-12-20\",\"stopSell\":true}", "{\"site\":\"1\",\"date\":null}",
            "{\"site\":\"1\",\"date\":\"2026-12-20\",\"stopSell\":true}")]
        [InlineData("cm-rate", "{\"onlineCode\":\"DBL-O\",\"date\":\"2026-12-20\",\"rate\":0,\"single\":90}", "{\"onlineCode\":\"DBL-O\",\"date\":\"2026-12-20\",\"rate\":null}",
            "{\"roomTypeCode\":\"DBL-O\",\"date\":\"2026-12-20\",\"rate\":0,\"singleRate\":90}")]
        [InlineData("out-of-order-", "{\"room\":\"101\",\"from\":\"2026-12-25\",\"to\":\"2026-12-26\",\"reason\":\" \"}", "{\"room\":\"101\",\"from\":\"2026-12-25\"}",
            "{\"roomNo\":\"101\",\"startDate\":\"2026-12-25\",\"endDate\":\"2026-12-26\"}")]
        public void EachFeedMapsItsRowsAndDropsRowsLackingARequiredField(string feed, string row, string incomplete, string record)
        {
            // The incomplete row follows the full one, so a one-record result shows it was
            // dropped, not merged.
            JArray mapped = PmsMapper.Map(feed, new JArray(JObject.Parse(row), JObject.Parse(incomplete)));

            Assert.True(JToken.DeepEquals(new JArray(JObject.Parse(record)), mapped), mapped.ToString());
        }

        [Fact]
        public void BookingsAreGroupedByNumberWithTheirStatusMappedAndOLinesDropped()
        {
            var lines = JArray.Parse("[{\"booking #\":\"B1\",\"status\":\"I\",\"room\":\"2\",\"arrive\":\"2026-12-21\",\"depart\":\"2026-12-22\",\"first name\":\"Ann\"},"
                + "{\"booking #\":\"B2\",\"status\":\"o\"},{\"booking #\":\"B1\",\"status\":\"B\",\"room\":\"1\",\"room type\":\"DBL\",\"arrive\":\"2026-12-20\",\"depart\":\"2026-12-23\"},"
                + "{\"booking #\":\"B3\",\"status\":\"X\"}]");

            JArray mapped = PmsMapper.Map("bookings-", lines);

            var expected = JArray.Parse("[{\"referenceNo\":\"B1\",\"arrival\":\"2026-12-20\",\"departure\":\"2026-12-23\",\"guest\":{\"firstName\":\"Ann\"},\"status\":\"checked_in\",\"rooms\":["
                + "{\"roomNo\":\"2\",\"arrival\":\"2026-12-21\",\"departure\":\"2026-12-22\",\"guest\":{\"firstName\":\"Ann\"}},"
                + "{\"roomTypeCode\":\"DBL\",\"roomNo\":\"1\",\"arrival\":\"2026-12-20\",\"departure\":\"2026-12-23\"}]},"
                + "{\"referenceNo\":\"B3\",\"rooms\":[{}]}]");
            Assert.True(JToken.DeepEquals(expected, mapped), mapped.ToString());
            // A feed with no mapping gives null, not an empty array.
            Assert.Null(PmsMapper.Map("housekeeping", lines));
        }
    }
}
