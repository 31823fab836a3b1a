/*
 * Exports a sample run as GPX and FIT, shares the file through an Android chooser, and uploads it
 * to Strava, Relive, SmashRun and TrainAsOne. Run builds one seven-point run split into three
 * sections across two segments. Each export is read back: GPX with LINQ to XML, FIT with the small
 * decoder at the end, which also checks both FIT CRCs. Uploads are verified from the JSON records
 * and file copies found in the services' folders. The share methods return null on success and an
 * error string otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.Content;
using Xamarin.Auth;
using Xunit;

namespace RunToRace.Tests
{
    public class ExportShareTests
    {
        static readonly XNamespace Gpx = "http://www.topografix.com/GPX/1/1";
        /// <summary>
        /// The track point extension namespace holds each point's speed and heart rate.
        /// </summary>
        static readonly XNamespace Tpx = "http://www.garmin.com/xmlschemas/TrackPointExtension/v2";
        static IParseMethods Storage => App.ParseMethods;

        /// <summary>Two segments: one section (points 0-2), then two (3-4, 5-6). The points go due north
        /// 0.001 degrees and 10 s apart; the odd ones have a heart rate.</summary>
        static RunDetails Run(DateTime start, out RunEntry entry, out List<RunPosition> points)
        {
            // i % 2 * (140 + i) gives 0 on even points and 141, 143 and 145 on the odd ones.
            // Altitude rises 1 m and speed 0.1 m/s per point.
            var p = Enumerable.Range(0, 7).Select(i => new StorePosition { heartReading = i % 2 * (140 + i), position = new RunPosition(51.5 + 0.001 * i, -0.12)
                { AdjustedAltitude = 20 + i, Speed = 2.5 + 0.1 * i, Timestamp = new DateTimeOffset(start.AddSeconds(10 * i), TimeSpan.Zero) } }).ToList();
            points = p.Select(x => x.position).ToList();
            entry = new RunEntry { id = "r1", title = "Loop", notes = "Easy pace", runDateTime = start };
            // Segment one is a single section of points 0-2. Segment two splits points 3-4 and 5-6
            // into separate sections.
            var first = new RunSegments { RunSections = new List<List<StorePosition>> { p.GetRange(0, 3) } };
            var second = new RunSegments { RunSections = new List<List<StorePosition>> { p.GetRange(3, 2), p.GetRange(5, 2) } };
            // timeInSeconds of 60 is the span from point 0 to point 6.
            return new RunDetails { startDateTime = start, timeInSeconds = 60, AllSegments = new List<RunSegments> { first, second } };
        }

        /// <summary>
        /// An Account whose only property is access_token, the value the share methods read.
        /// </summary>
        static Account Token(string token) => new Account("runner", new Dictionary<string, string> { { "access_token", token } });

        /// <summary>A fresh device's Personal folder.</summary>
        static string NewDocuments()
        {
            TheApp.NewDevice();
            return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

        static void Chooser(string title, string type, string fileName)
        {
            // The last intent the activity started is the chooser; the send intent it wraps
            // carries the MIME type and the file's content URI.
            Intent chooser = TheApp.Start().StartedIntents.Last(), send = (Intent)chooser.GetParcelableExtra(Intent.ExtraIntent);
            Assert.Equal((title, type, "content://com.runtorace.droid.fileprovider/files/" + fileName),
                (chooser.GetStringExtra(Intent.ExtraTitle), send.Type, send.GetParcelableExtra(Intent.ExtraStream).ToString()));
        }

        [Fact]
        public void ExportGPSWritesGpx11WithATrackPerSectionAndSharesIt()
        {
            string home = NewDocuments();
            DateTime start = new DateTime(2026, 5, 1, 7, 30, 0, DateTimeKind.Utc);
            RunDetails run = Run(start, out RunEntry entry, out var points);

            Storage.ExportGPS(run, entry);

            // The export is named "run" plus the entry's start as yyyyMMddHHmmss.
            string name = "run20260501073000.gpx";
            XElement gpx = XDocument.Load(Path.Combine(home, name)).Root;
            Assert.Equal((Gpx + "gpx", "1.1"), (gpx.Name, (string)gpx.Attribute("version")));
            XElement meta = gpx.Element(Gpx + "metadata");
            Assert.Equal(("Loop", start), ((string)meta.Element(Gpx + "name"), (DateTime)meta.Element(Gpx + "time")));
            // One trk per section, each named by the entry title; with their point counts the
            // three sections give "Loop 3", "Loop 2" and "Loop 2".
            Assert.Equal(new[] { "Loop 3", "Loop 2", "Loop 2" },
                gpx.Elements(Gpx + "trk").Select(t => t.Element(Gpx + "name").Value + " " + t.Descendants(Gpx + "trkpt").Count()));
            // Each trkpt carries lat and lon, ele from AdjustedAltitude, the UTC time and the
            // extension's speed. hr appears only on odd points, where the heart reading isn't 0.
            Assert.Equal(points.Select((p, i) => (p.Latitude, p.Longitude, p.AdjustedAltitude, p.Timestamp.UtcDateTime, p.Speed, i % 2 == 1 ? 140 + i : (int?)null)),
                gpx.Descendants(Gpx + "trkpt").Select(t => ((double)t.Attribute("lat"), (double)t.Attribute("lon"), (double)t.Element(Gpx + "ele"),
                    (DateTime)t.Element(Gpx + "time"), (double)t.Descendants(Tpx + "speed").Single(), (int?)t.Descendants(Tpx + "hr").SingleOrDefault())));
            Chooser("Share GPX File", "application/gpx+xml", name);
        }

        [Fact]
        public void ExportFITWritesAFitFileADecoderReadsBackAndSharesIt()
        {
            string home = NewDocuments();
            DateTime start = new DateTime(2026, 5, 3, 18, 5, 9, DateTimeKind.Utc);
            RunDetails run = Run(start, out RunEntry entry, out var points);

            Storage.ExportFIT(run, entry);

            string name = "run20260503180509.fit";
            var mesgs = ReadFit(File.ReadAllBytes(Path.Combine(home, name)));
            // These are FIT profile global message numbers: 0 file_id, 21 event, 20 record and 18
            // session. The 15 messages are file_id, then each section's start event, records and
            // stop event, with the session last.
            Assert.Equal(new[] { 0, 21, 20, 20, 20, 21, 21, 20, 20, 21, 21, 20, 20, 21, 18 }, mesgs.Select(m => m.Num));
            // file_id field 0 is the file type, and 4 is an activity.
            Assert.Equal(4, mesgs[0].F[0]);
            // Timer events: start, stop, start, stop, start, stop all, grouped by section.
            var events = mesgs.Where(m => m.Num == 21).Select(m => m.F).ToList();
            // Field 1 is event_type (0 start, 1 stop, 4 stop all) and field 4 is event_group, one
            // group per section: 0, 1 and 2.
            Assert.Equal(new long[] { 0, 1, 0, 1, 0, 4 }, events.Select(e => e[1]));
            Assert.Equal(new long[] { 0, 0, 1, 1, 2, 2 }, events.Select(e => e[4]));
            // The first stop is stamped with point 2's time, 20 s after the start, which is the
            // last fix of the first section.
            Assert.Equal(FitTime(start.AddSeconds(20)), events[1][253]);
            // One point's move north is 0.001 degrees on a 6,371 km sphere, about 111.19 m; the
            // file gives distances in centimetres.
            double step = 6371000.0 * 0.001 * Math.PI / 180;
            // Record fields are 253 timestamp, 0 and 1 position in semicircles, 2 altitude as
            // (metres + 500) × 5, 5 cumulative distance, 6 speed in mm/s and 3 heart rate (-1 when
            // absent). Point 3 gives altitude 2615, distance round(333.58 m × 100) = 33358 and
            // speed 2800. Distance keeps counting across the gap between sections.
            Assert.Equal(points.Select((p, i) => new long[] { FitTime(p.Timestamp.UtcDateTime), (int)(p.Latitude * Math.Pow(2, 31) / 180),
                    (int)(p.Longitude * Math.Pow(2, 31) / 180), (long)(p.AdjustedAltitude + 500) * 5, (long)Math.Round(i * step * 100),
                    (long)Math.Round(p.Speed * 1000), i % 2 == 1 ? 140 + i : -1 }),
                mesgs.Where(m => m.Num == 20).Select(m => new[] { m.F[253], m.F[0], m.F[1], m.F[2], m.F[5], m.F[6], m.F.GetValueOrDefault(3, -1) }));
            // Session fields are 2 start_time, 253 end, 7 total elapsed time in ms (60 s gives
            // 60000) and 9 total distance, six steps or about 66717 cm.
            var session = mesgs.Last().F;
            Assert.Equal(new[] { FitTime(start), FitTime(start.AddSeconds(60)), 60000, (long)Math.Round(6 * step * 100) },
                new[] { session[2], session[253], session[7], session[9] });
            Chooser("Share FIT File", "application/fits", name);

            // Kept without segments: its Positions, the session starting at the first fix.
            run.Positions = run.AllSegments[1].RunSections;
            run.AllSegments = null;
            // The file name follows entry.runDateTime, here five seconds earlier, so the name ends
            // in 04 instead of 09.
            entry.runDateTime = start.AddSeconds(-5);
            Storage.ExportFIT(run, entry);
            mesgs = ReadFit(File.ReadAllBytes(Path.Combine(home, "run20260503180504.fit")));
            // Only the four fixes of points 3-6 are written.
            Assert.Equal(4, mesgs.Count(m => m.Num == 20));
            session = mesgs.Single(m => m.Num == 18).F;
            // The session starts at the first fix, 30 s in, and ends timeInSeconds (60 s) later;
            // entry.runDateTime plays no part.
            Assert.Equal((FitTime(start.AddSeconds(30)), FitTime(start.AddSeconds(90))), (session[2], session[253]));
        }

        [Fact]
        public async Task ShareToStravaUploadsTheRunWithItsTitleAndNotes()
        {
            string home = NewDocuments();
            DateTime start = new DateTime(2026, 5, 5, 6, 0, 0, DateTimeKind.Utc);
            RunDetails run = Run(start, out RunEntry entry, out _);

            // null means the upload succeeded.
            Assert.Null(await Storage.ShareToStrava(Token("a1"), run, entry, true));
            // The file shared to Strava is written in the device folder with "strava" before the
            // usual run name.
            string gpx = "stravarun20260505060000.gpx";
            JsonElement upload = Uploaded(gpx, out string data);
            Assert.Equal(("Loop", "Easy pace"), (upload.GetProperty("Name").GetString(), upload.GetProperty("Description").GetString()));
            // The uploaded bytes match the exported file byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(home, gpx)), File.ReadAllBytes(data + ".gpx"));

            // Not fast: waits until Strava reports the upload ready. No notes: the app's address.
            entry.notes = "";
            // With the fifth argument false, FIT is sent instead of GPX, which is why the .fit
            // record is the one looked up.
            Assert.Null(await Storage.ShareToStrava(Token("a1"), run, entry, false, false));
            upload = Uploaded(Path.ChangeExtension(gpx, ".fit"), out _);
            // With empty notes the description is the app's web address.
            Assert.Equal("www.striderapp.example", upload.GetProperty("Description").GetString());

            // An empty token gives an error string instead of null.
            Assert.Equal("Error : Authorization Error", await Storage.ShareToStrava(Token(""), run, entry, true));
        }

        [Fact]
        public async Task ReliveSmashRunAndTrainAsOneReceiveTheExportedFile()
        {
            string home = NewDocuments();
            DateTime start = new DateTime(2026, 5, 7, 12, 0, 0, DateTimeKind.Utc);
            RunDetails run = Run(start, out RunEntry entry, out _);
            string gpx = Path.Combine(home, "stravarun20260507120000.gpx");
            Account account = Token("a1");

            // Each service is tried with GPX and then FIT; TrainAsOne's path ends in gpx or fit to
            // match.
            foreach (bool asGpx in new[] { true, false })
            {
                string file = asGpx ? gpx : Path.ChangeExtension(gpx, ".fit");
                Assert.Null(await Storage.ShareToRelive(account, run, entry, true, asGpx));
                // Relive gets the entry id as external_id, the type and the title.
                Assert.Equal(new[] { "external_id=r1", "type=run", "name=Loop" }, Posted("public.api.relive.cc", "/v1/upload", file));
                Assert.Null(await Storage.ShareToSmashRun(account, run, entry, true, asGpx));
                // SmashRun gets the file alone, with no other form fields.
                Assert.Empty(Posted("api.smashrun.com", "/v1/my/activities/", file));
                foreach (string workout in new[] { null, "w42" })
                {
                    Assert.Null(await Storage.ShareToTrainAsOne(account, run, entry, workout, asGpx));
                    // workoutId is sent only when a workout is given.
                    Assert.Equal(workout == null ? new[] { "activityType=RUN" } : new[] { "activityType=RUN", "workoutId=w42" },
                        Posted("beta.trainasone.com", "/api/sync/activity/" + (asGpx ? "gpx" : "fit"), file));
                }
            }

            // An empty token: refused, nothing kept.
            int kept = Directory.GetFiles(Web.Services.Folder).Length;
            account = Token("");
            Assert.Equal("Error : Unauthorized", await Storage.ShareToRelive(account, run, entry, true));
            Assert.Equal("Error : Unauthorized", await Storage.ShareToSmashRun(account, run, entry, true));
            Assert.Equal("Error : Unauthorized", await Storage.ShareToTrainAsOne(account, run, entry, "w42"));
            // The folder's files were counted before the refusals, so a refused post must leave
            // the count unchanged.
            Assert.Equal(kept, Directory.GetFiles(Web.Services.Folder).Length);

            // No access token.
            account = new Account();
            // All three calls start before any is awaited. With no access_token, each answers that
            // no share file could be made.
            foreach (var share in new[] { Storage.ShareToRelive(account, run, entry, true),
                Storage.ShareToSmashRun(account, run, entry, true), Storage.ShareToTrainAsOne(account, run, entry, null) })
                Assert.Equal("Unable To Generate Share File", await share);
        }

        /// <summary>The web services' stand-in's last post to host: checks its path and that its file is the exported
        /// one; gives its other fields as "name=value".</summary>
        static IEnumerable<string> Posted(string host, string path, string exported)
        {
            // Records are matched as "*-host.json", and the name that sorts last is taken as the
            // latest post; the ".dat" beside it holds the posted file's bytes.
            string last = Directory.GetFiles(Web.Services.Folder, "*-" + host + ".json").Max();
            Assert.Equal(File.ReadAllBytes(exported), File.ReadAllBytes(Path.ChangeExtension(last, ".dat")));
            JsonElement post = JsonDocument.Parse(File.ReadAllText(last)).RootElement;
            Assert.Equal(path, post.GetProperty("Path").GetString());
            // Only string-valued fields are expected here, because GetString throws on any other
            // kind.
            return post.GetProperty("Fields").EnumerateObject().Select(f => f.Name + "=" + f.Value.GetString()).ToList();
        }

        /// <summary>The Strava stand-in's record of fileName's upload; data: its file less the extension.</summary>
        static JsonElement Uploaded(string fileName, out string data)
        {
            // Exactly one record may mention the quoted file name, or Single throws.
            string path = Directory.GetFiles(StravaSharp.Client.ServerFolder, "*.json").Single(f => File.ReadAllText(f).Contains("\"" + fileName + "\""));
            data = Path.ChangeExtension(path, null);
            return JsonDocument.Parse(File.ReadAllText(path)).RootElement;
        }

        /// <summary>
        /// FIT timestamps count seconds from the FIT epoch, so a time 60 s after it gives 60.
        /// </summary>
        static long FitTime(DateTime utc) => (long)(utc - new DateTime(1989, 12, 31, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;

        /// <summary>A compact FIT decoder (little-endian, normal headers): checks the header and both CRCs, reads
        /// each data message as its global number and raw field values.</summary>
        static List<(int Num, Dictionary<int, long> F)> ReadFit(byte[] b)
        {
            // Bytes 8-11 must spell ".FIT", and bytes 12-13 hold the CRC of the 12 header bytes
            // before them.
            Assert.Equal(".FIT"u8.ToArray(), b[8..12]);
            Assert.Equal(Crc(b, 12), BitConverter.ToUInt16(b, 12));
            // b[0] is the header length and bytes 4-7 the data size, so end is where the file CRC
            // begins. A 14-byte header with 100 bytes of data puts end at 114 and makes the file
            // 116 bytes long.
            int end = b[0] + BitConverter.ToInt32(b, 4);
            Assert.Equal(end + 2, b.Length);
            Assert.Equal(Crc(b, end), BitConverter.ToUInt16(b, end));
            // One slot for each of the 16 local message types a normal header can name in its low
            // 4 bits.
            var defs = new (int Num, (byte F, byte Size, byte Type)[] Fields)[16];
            var mesgs = new List<(int, Dictionary<int, long>)>();
            for (int p = b[0]; p < end;)
            {
                int h = b[p++];
                // Bit 6 set marks a definition message: reserved and architecture bytes, the
                // global number at p+2, the field count at p+4, then three bytes per field for
                // number, size and base type.
                if ((h & 0x40) != 0)
                {
                    var fields = Enumerable.Range(0, b[p + 4]).Select(i => (b[p + 5 + 3 * i], b[p + 6 + 3 * i], b[p + 7 + 3 * i])).ToArray();
                    defs[h & 0xF] = (BitConverter.ToUInt16(b, p + 2), fields);
                    // Skips the 5 fixed bytes and the field entries to reach the next record
                    // header.
                    p += 5 + 3 * fields.Length;
                    continue;
                }
                var values = new Dictionary<int, long>();
                foreach (var f in defs[h & 0xF].Fields)
                {
                    long raw = 0;
                    // The bytes are little-endian, so the last one is shifted in first; bytes 8C
                    // 00 give 140.
                    for (int i = f.Size - 1; i >= 0; i--)
                        raw = raw << 8 | b[p + i];
                    // Base type 0x85 is sint32, and the int cast sign-extends it, so FF FF FF FF
                    // reads as -1 rather than 4294967295.
                    values[f.F] = f.Type == 0x85 ? (int)raw : raw;
                    p += f.Size;
                }
                // A data message uses the most recent definition given for its local type.
                mesgs.Add((defs[h & 0xF].Num, values));
            }
            return mesgs;
        }

        /// <summary>CRC-16 (polynomial 0xA001, reflected), as the FIT protocol specifies.</summary>
        static ushort Crc(byte[] b, int count)
        {
            int crc = 0;
            foreach (byte x in b[..count])
            {
                // Each byte is folded in one bit at a time: the value shifts right and XORs in
                // 0xA001 whenever the bit shifted out is set.
                crc ^= x;
                for (int k = 0; k < 8; k++)
                    crc = (crc >> 1) ^ (crc & 1) * 0xA001;
            }
            return (ushort)crc;
        }
    }
}
