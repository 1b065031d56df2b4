/*
 * Runs the whole program through Site against the stub servers and checks the result from what
 * Main prints, the files it leaves and the site meta file. The stub sync server answers each POST
 * with the route, the row count and the isSetup flag, so finding that exact text in the output
 * shows which route got how many rows. The stub keeps the calendar and bookings rows it receives
 * as its snapshots, which lets a later run find no changes. Each Site has its own Id, so tests
 * that share the one stub process don't see each other's snapshots.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace IxtaDor.Tests
{
    /// <summary>The program run from Main on a site folder against the stand-ins of stubs/.</summary>
    [Collection("stand-ins")]
    public class JobTests
    {
        /// <summary>
        /// Two calendar rows for SITE, which Site.Write replaces with the test's own Id; tests edit
        /// this text with Replace to make changed or extra rows.
        /// </summary>
        private const string Calendar = "[{\"site\":\"SITE\",\"date\":\"2026-12-20\",\"minStay\":1,\"stopSell\":false},{\"site\":\"SITE\",\"date\":\"2026-12-21\",\"minStay\":2,\"stopSell\":false}]";
        private const string Bookings = "[{\"site\":\"SITE\",\"booking #\":\"B1\",\"last changed\":\"2026-12-13T10:00:00\",\"status\":\"B\",\"room\":\"101\"}]";

        [Fact]
        public void SetupSendsEachFileOnceAndAMissingFileStopsTheLaterSteps()
        {
            using (var site = new Site())
            {
                site.Write("cm-setup/satin-site-id.json", "{\"site\":\"SITE\"}");
                site.Write("cm-setup/satin-rates.json", "[{\"site\":\"SITE\",\"code\":\"BAR\"}]");
                site.Write("cm-setup/satin-room-types.json", "[{\"site\":\"SITE\",\"code\":\"DBL\"}]");
                site.Write("cm-setup/satin-room-types-online.json", "[{\"site\":\"SITE\",\"online code\":\"DBL-O\"}]");
                site.Write("cm-setup/cm-rates.json", "[{\"site\":\"SITE\",\"onlineCode\":\"DBL-O\",\"date\":\"2026-12-20\",\"rate\":120}]");
                site.Write("cm-setup/calendar.json", Calendar);

                // Every setup file except satin-rooms.json is present on this first run.
                string output = site.Run();

                Assert.Contains("{\"route\":\"/roomType\",\"rows\":1,\"isSetup\":true}", output);
                // The meta flags show how far setup got: the four steps before rooms are marked
                // done, while the rooms step and both availability steps after it stay false
                // because there is no rooms file.
                Assert.Equal(new[] { true, true, true, true, false, false, false },
                    new[] { "siteId", "ratePlans", "roomTypesLocal", "roomTypesOnline", "rooms", "availabilitySetup", "calendarSetup" }.Select(k => (bool)site.Meta[k]));
                // The file that stopped setup is named in the sync log.
                Assert.Contains("satin-rooms.json", File.ReadAllText(site.File("log/sync-v2.txt")));

                site.Write("cm-setup/satin-rooms.json", "[{\"site\":\"SITE\",\"room #\":\"101\",\"room type code\":\"DBL\"}]");
                // The second run, now with the rooms file, goes on from where the first run
                // stopped.
                output = site.Run();

                // The stub's answer would carry the /property route, so its absence shows the site
                // id step is not sent again once its flag is set.
                Assert.DoesNotContain("/property", output);
                // The one cm-rates row goes to /bulkRates and the two calendar.json rows go to the
                // calendar setup route, and both are flagged as setup.
                Assert.Contains("{\"route\":\"/bulkRates\",\"rows\":1,\"isSetup\":true}", output);
                Assert.Contains("{\"route\":\"/availability/calendar/setup\",\"rows\":2,\"isSetup\":true}", output);
                Assert.All(site.Meta.Properties(), p => Assert.True((bool)p.Value, p.Name));
            }
        }

        [Fact]
        public void SyncSendsTheNewestFileOfEachKindAndArchivesTheFolder()
        {
            using (var site = new Site())
            {
                // The first calendar export is set an hour older, so the choice of the newest file
                // does not depend on write order; the later check for two rows shows that
                // calendar-2 was the one sent.
                string older = site.Write("sync-v2/calendar-1.json", "[{\"site\":\"SITE\",\"date\":\"2026-12-19\",\"minStay\":3}]");
                File.SetLastWriteTime(older, File.GetLastWriteTime(older).AddHours(-1));
                site.Write("sync-v2/calendar-2.json", Calendar);
                site.Write("sync-v2/bookings-1.json", Bookings);
                site.Write("sync-v2/cm-rate-1.json", "[{\"site\":\"SITE\",\"onlineCode\":\"DBL-O\",\"date\":\"2026-12-20\",\"rate\":120}]");
                site.Write("sync-v2/rooms-1.json", "[{\"site\":\"SITE\",\"room #\":\"101\",\"room type code\":\"DBL\"}]");
                site.Write("sync-v2/out-of-order-1.json", "[{\"site\":\"SITE\",\"room\":\"101\",\"from\":\"2026-12-25\",\"to\":\"2026-12-26\"}]");
                site.Write("sync-v2/room-types-1.json", "[{\"site\":\"SITE\",\"code\":\"DBL\"}]");
                site.Write("sync-v2/room-types-online-1.json", "[{\"site\":\"SITE\",\"online code\":\"DBL-O\"},{\"site\":\"SITE\",\"online code\":\"SGL-O\"}]");
                // A file that is not an export; it still counts among the archived files checked
                // below.
                site.Write("sync-v2/notes.txt", "not an export");

                string output = site.Run();

                Assert.Contains("{\"route\":\"/availability/calendar/v2\",\"rows\":2,\"isSetup\":false}", output);
                foreach (string route in new[] { "/bookings/v2", "/bulkRates", "/rooms", "/availability/outOfOrder", "/roomTypeLocal" })
                {
                    Assert.Contains("{\"route\":\"" + route + "\",\"rows\":1,\"isSetup\":false}", output);
                }
                // The two room-types-online rows go to /roomType, while room-types goes to
                // /roomTypeLocal above, so the file with the longer name is not taken as the
                // shorter name's kind.
                Assert.Contains("{\"route\":\"/roomType\",\"rows\":2,\"isSetup\":false}", output);
                // GetFiles lists only files, so the archive subfolder does not count; the nine
                // archived files are the eight exports, the older calendar included, plus
                // notes.txt.
                Assert.Empty(Directory.GetFiles(site.File("sync-v2")));
                Assert.Equal(9, Directory.GetFiles(site.File("sync-v2/archive")).Length);
            }
        }

        [Fact]
        public void ARunWithTheSameExportsSendsNoCalendarOrBookingsRows()
        {
            using (var site = new Site())
            {
                site.Write("sync-v2/calendar-1.json", Calendar);
                site.Write("sync-v2/bookings-1.json", Bookings);
                // The first run sends both files, and the stub keeps their rows as this site's
                // snapshots.
                site.Run();

                // The first run archived the exports, so the same files are written again.
                site.Write("sync-v2/calendar-1.json", Calendar);
                site.Write("sync-v2/bookings-1.json", Bookings);
                string output = site.Run();

                Assert.Contains("No calendar changes for site " + site.Id, output);
                Assert.Contains("No bookings changes for site " + site.Id, output);

                // Only the second calendar row (minStay 2 to 4) and the booking's last-changed
                // time (10:00 to 11:00) differ, so each route gets one row.
                site.Write("sync-v2/calendar-1.json", Calendar.Replace("\"minStay\":2", "\"minStay\":4"));
                site.Write("sync-v2/bookings-1.json", Bookings.Replace("10:00:00", "11:00:00"));
                output = site.Run();

                Assert.Contains("{\"route\":\"/availability/calendar/v2\",\"rows\":1,\"isSetup\":false}", output);
                Assert.Contains("{\"route\":\"/bookings/v2\",\"rows\":1,\"isSetup\":false}", output);
            }
        }

        [Fact]
        public void PmsMirrorLogsEachBatchOfTheEnabledFeeds()
        {
            using (var site = new Site())
            {
                // Inserting a row after the opening bracket gives three calendar rows: 2026-12-22,
                // then the 20th and the 21st.
                site.Write("sync-v2/calendar-1.json", Calendar.Replace("[", "[{\"site\":\"SITE\",\"date\":\"2026-12-22\",\"minStay\":1},"));
                site.Write("sync-v2/rooms-1.json", "[{\"site\":\"SITE\",\"room #\":\"101\",\"room type code\":\"DBL\"}]");

                // With batches of two and only the calendar feed enabled, the three rows make
                // batches 1-2 and 3-3 and the rooms file is not mirrored, so the log has exactly
                // two lines.
                site.Run(("PmsBatchSize", "2"), ("PmsFeeds", "calendar-"));

                string[] log = File.ReadAllLines(site.File("log/sync-v2-pms.txt"));
                Assert.Equal(2, log.Length);
                Assert.Contains("calendar- [1-2 of 3] site=" + site.Id + " -> POST http://127.0.0.1:8111/api/v1/calendar : 200 OK, 2 record(s). status=ok action=created", log[0]);
                Assert.Contains("calendar- [3-3 of 3] site=" + site.Id + " -> POST http://127.0.0.1:8111/api/v1/calendar : 200 OK, 1 record(s). status=ok action=created", log[1]);
            }
        }
    }
}
