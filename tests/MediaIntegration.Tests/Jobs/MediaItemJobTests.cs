/*
 * Drives the media item endpoints of the running API over HTTP for each seeded user. The tests
 * check the JSON answers and, in a few places, the database rows behind them. Send builds a
 * request with the optional key and Range headers. Ok asserts the status and parses the body,
 * Refused asserts a status and an error text, and Json and File build the request bodies. Wave
 * makes small WAV files whose sample count fixes the duration the API reports. Tests that change
 * data start from an item made by Create under a name from Unique, so runs do not collide in the
 * shared database.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Dapper;
using MediaIntegration.Tests.Fixtures;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MediaIntegration.Tests.Jobs
{
    /// <summary>Media items (mp/MediaItems, all versions) over HTTP on the started program (ApiFixture), with the
    /// content server stand-in behind it. Users of tests/data/jobs.sql: MelveNor (categories 1 and 2 through
    /// ApiUser_AttribVals), JalvoLin (category 3), MediaBox (phCategoryId 4), MediaBox 2 (5). Each test that
    /// changes items creates its own.</summary>
    [Collection(ApiCollection.Name)]
    public class MediaItemJobTests
    {
        /// <summary>
        /// Integration keys of the seeded users; each test picks the user whose categories or
        /// covenantee it needs.
        /// </summary>
        private const string MELVENOR = "key-melvenor", JALVOLIN = "key-jalvolin", MEDIABOX = "key-mediabox", MEDIABOX_2 = "key-mediabox-2";

        private readonly ApiFixture _api;

        public MediaItemJobTests(ApiFixture api) { _api = api; }

        /// <summary>
        /// Content and range are optional; range goes out as a raw Range header such as
        /// "bytes=0-99".
        /// </summary>
        private HttpResponseMessage Send(HttpMethod method, string uri, string key, HttpContent content = null, string range = null)
        {
            var request = new HttpRequestMessage(method, uri) { Content = content };
            if (key != null) request.Headers.Add("integration_api_key", key);
            if (range != null) request.Headers.Add("Range", range);
            return _api.Client.SendAsync(request).Result;
        }

        private static string Body(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

        /// <summary>
        /// Asserts the expected status (200 unless given), with the body in the failure message,
        /// and returns the parsed JSON, or null for an empty body.
        /// </summary>
        private static JToken Ok(HttpResponseMessage response, HttpStatusCode status = HttpStatusCode.OK)
        {
            var body = Body(response);
            Assert.True(response.StatusCode == status, $"{response.StatusCode}: {body}");
            return body.Length == 0 ? null : JToken.Parse(body);
        }

        /// <summary>
        /// Checks the refusal's status and that its body contains the expected error text.
        /// </summary>
        private static void Refused(HttpResponseMessage response, HttpStatusCode status, string text)
        {
            Assert.Equal(status, response.StatusCode);
            Assert.Contains(text, Body(response));
        }

        /// <summary>
        /// Anonymous objects go through JToken, so property names are sent as written, such as
        /// name, type and duration.
        /// </summary>
        private static StringContent Json(object value) => new StringContent(JToken.FromObject(value).ToString(), Encoding.UTF8, "application/json");

        /// <summary>
        /// The form field is form_file. The file name alone sets the extension the API checks,
        /// whatever the bytes are.
        /// </summary>
        private static MultipartFormDataContent File(string file_name, byte[] bytes) =>
            new MultipartFormDataContent { { new ByteArrayContent(bytes), "form_file", file_name } };

        /// <summary>A RIFF/WAVE file, 8000 samples a second, mono, 16 bit: the stand-in reads its duration.</summary>
        private static byte[] Wave(int samples)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            // A 44-byte header: the RIFF size is 36 plus the data bytes, then a 16-byte PCM fmt
            // chunk with 1 channel, 8000 Hz, 16000 bytes a second, block align 2 and 16 bits, then
            // a data chunk of samples*2 bytes. At 8000 samples a second, Wave(16000) lasts 2000 ms
            // and Wave(24000) lasts 3000 ms, the durations the tests expect.
            writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(36 + samples * 2); writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(8000); writer.Write(16000); writer.Write((short)2); writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(samples * 2);
            // The samples form a ramp repeating 0..63, so the payload is not all zeros.
            for (var i = 0; i < samples; i++) writer.Write((short)(i % 64));
            return stream.ToArray();
        }

        /// <summary>
        /// POSTs a 12000 ms item and expects 201; the parsed answer carries the new id.
        /// </summary>
        private JToken Create(string version, string key, string name, string type = "Commercials") =>
            Ok(Send(HttpMethod.Post, $"api/{version}/mp/MediaItems", key, Json(new { name, type, duration = 12000 })), HttpStatusCode.Created);

        /// <summary>
        /// Appends 32 hex digits of a GUID, so the name-uniqueness checks never meet a name from
        /// another test or run.
        /// </summary>
        private static string Unique(string name) => $"{name} {Guid.NewGuid():N}";

        /// <summary>
        /// Takes the ids of a JSON array; the paged 1.1 answers must be passed in through their
        /// pageItems.
        /// </summary>
        private static int[] Ids(JToken items) => items.Select(x => (int)x["id"]).ToArray();

        [Fact]
        public void Each_user_reads_the_items_of_its_own_categories()
        {
            // MelveNor: categories 1 and 2 (ApiUser_AttribVals); 5 is archived, 6-10 are in other categories.
            var melvenor = Ids(Ok(Send(HttpMethod.Get, "api/v1/mp/MediaItems", MELVENOR)));
            // Items 1 to 4 must all be in the list; others, such as items made by other tests, may
            // be there too.
            Assert.Subset(melvenor.ToHashSet(), new[] { 1, 2, 3, 4 }.ToHashSet());
            Assert.DoesNotContain(5, melvenor);
            Assert.DoesNotContain(6, melvenor);
            Assert.Contains(6, Ids(Ok(Send(HttpMethod.Get, "api/v1/mp/MediaItems", JALVOLIN))));
            // MediaBox: its phCategoryId 4 only.
            var mediabox = Ids(Ok(Send(HttpMethod.Get, "api/v1.1-mb/mp/MediaItems", MEDIABOX))["pageItems"]);
            Assert.Subset(mediabox.ToHashSet(), new[] { 7, 8 }.ToHashSet());
            Assert.DoesNotContain(9, mediabox);

            // Item 4 read through 1.1; its duration is in milliseconds.
            var item = Ok(Send(HttpMethod.Get, "api/v1.1/mp/MediaItems/4", MELVENOR));
            Assert.Equal(("Loud spot", "Commercials", 20000), ((string)item["name"], (string)item["type"], (int)item["duration"]));
            Assert.Equal("Store promo A", (string)Ok(Send(HttpMethod.Get, "api/v1.1-mb/mp/MediaItems/7", MEDIABOX))["name"]);
            // Another user's item, an archived one and an unknown id are not found.
            Refused(Send(HttpMethod.Get, "api/v1/mp/MediaItems/7", MELVENOR), HttpStatusCode.NotFound, "MediaItem with id=7 not found");
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, "api/v1.1-mb/mp/MediaItems/9", MEDIABOX).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, "api/v1/mp/MediaItems/5", MELVENOR).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, "api/v1/mp/MediaItems/999999", MELVENOR).StatusCode);
        }

        [Fact]
        public void The_filtered_list_sorts_by_name_pages_and_filters_by_ids_name_and_type()
        {
            // Names in order: Loud spot (4), Morning news intro (3), Spring sale 30s (1), Summer sale 15s (2).
            var page = Ok(Send(HttpMethod.Get, "api/v1.1/mp/MediaItems?IdsIncludeIn=1&IdsIncludeIn=2&IdsIncludeIn=3&IdsIncludeIn=4&Page=1&PerPage=2", MELVENOR));
            // Pages count from 0: Page=1 with PerPage=2 skips Loud spot and Morning news intro and
            // returns Spring sale 30s (1) and Summer sale 15s (2), while total still counts all
            // four.
            Assert.Equal((4, 1, 2), ((int)page["total"], (int)page["page"], (int)page["perPage"]));
            Assert.Equal(new[] { 1, 2 }, Ids(page["pageItems"]));

            // Exclude wins over include, so 2 drops out. NameStartWith=s matches Spring sale 30s,
            // so the match ignores case. 3 is not a commercial, and 7 is not in MelveNor's
            // categories, which leaves 1.
            var filtered = Ok(Send(HttpMethod.Get, "api/v1.1/mp/MediaItems?IdsIncludeIn=1&IdsIncludeIn=2&IdsIncludeIn=3&IdsIncludeIn=7&IdsExcludeIn=2&NameStartWith=s&MediaTypes=Commercials", MELVENOR));
            Assert.Equal(new[] { 1 }, Ids(filtered["pageItems"]));
            // Of 1 and 3, only 3 has the type News.
            Assert.Equal(new[] { 3 }, Ids(Ok(Send(HttpMethod.Get, "api/v1.1/mp/MediaItems?IdsIncludeIn=1&IdsIncludeIn=3&MediaTypes=News", MELVENOR))["pageItems"]));

            Refused(Send(HttpMethod.Get, "api/v1.1/mp/MediaItems?CreatedAfter=2025-01-01&CreatedBefore=2024-01-01", MELVENOR),
                HttpStatusCode.BadRequest, "CreatedBefore must be greater or equal to CreatedAfter");
        }

        [Fact]
        public void Create_shows_in_the_next_read_and_1_1_refuses_a_duplicate_name()
        {
            // One minute back, in the sortable "s" format, so the creation time lies after this
            // value.
            var before = DateTime.Now.AddMinutes(-1).ToString("s");
            var name = Unique("h11 create");
            var response = Send(HttpMethod.Post, "api/v1/mp/MediaItems", MELVENOR, Json(new { name, type = "News", duration = 12000 }));
            var created = Ok(response, HttpStatusCode.Created);
            var id = (int)created["id"];
            // The Location header points at the new item's GET route, and the next read follows
            // it.
            Assert.Equal($"/api/v1/mp/MediaItems/{id}", response.Headers.Location.AbsolutePath);
            // A new item starts with the status New.
            Assert.Equal(("News", "New", 12000), ((string)created["type"], (string)created["status"], (int)created["duration"]));
            Assert.Equal(name, (string)Ok(Send(HttpMethod.Get, response.Headers.Location.AbsolutePath, MELVENOR))["name"]);
            // The created date is the item's own: the date filter finds it on one side and not on the other.
            Assert.Equal(new[] { id }, Ids(Ok(Send(HttpMethod.Get, $"api/v1.1/mp/MediaItems?IdsIncludeIn={id}&CreatedAfter={before}", MELVENOR))["pageItems"]));
            Assert.Empty(Ok(Send(HttpMethod.Get, $"api/v1.1/mp/MediaItems?IdsIncludeIn={id}&CreatedBefore={before}", MELVENOR))["pageItems"]);

            // 1.0 never checks the name; 1.1 does unless told not to; the name is looked for in the caller's categories only.
            Create("v1", MELVENOR, name);
            Refused(Send(HttpMethod.Post, "api/v1.1/mp/MediaItems", MELVENOR, Json(new { name, type = "Commercials" })), HttpStatusCode.Conflict, "already exists");
            // check_unique_name=false skips the check, and a second item of that name is made.
            Ok(Send(HttpMethod.Post, "api/v1.1/mp/MediaItems?check_unique_name=false", MELVENOR, Json(new { name, type = "Commercials" })), HttpStatusCode.Created);
            // JalvoLin searches only its own categories, so the name is free for it.
            Create("v1.1", JALVOLIN, name);
            // Store promo A is item 7's name in MediaBox's category, so 1.1-mb checks the name
            // too.
            Refused(Send(HttpMethod.Post, "api/v1.1-mb/mp/MediaItems", MEDIABOX, Json(new { name = "Store promo A", type = "Commercials" })), HttpStatusCode.Conflict, "already exists");

            // The item goes to the caller's category of its type; a type with none, an empty name and an id are refused.
            Refused(Send(HttpMethod.Post, "api/v1.1-mb/mp/MediaItems", MEDIABOX, Json(new { name = Unique("h11"), type = "News" })), HttpStatusCode.BadRequest, "Category with type=News not found");
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Post, "api/v1.1/mp/MediaItems", MELVENOR, Json(new { name = "", type = "Commercials" })).StatusCode);
            Refused(Send(HttpMethod.Post, "api/v1.1/mp/MediaItems", MELVENOR, Json(new { id = 1, name = Unique("h11"), type = "Commercials" })), HttpStatusCode.BadRequest, "'Id' must be empty.");

            // The change tracker takes the new rows on its next ticks without an error.
            Thread.Sleep(2500);
            // The output is split into lines, and any line with both |ERROR| and
            // MediaItemChangeTracker fails the test.
            Assert.DoesNotContain(_api.Output.Split('\n'), line => line.Contains("|ERROR|") && line.Contains("MediaItemChangeTracker"));
        }

        [Fact]
        public void Create_with_content_takes_the_duration_of_the_content_and_refuses_a_wrong_or_empty_file()
        {
            var name = Unique("h11 with content");
            // duration=0 is sent, yet the answer says 2000: 16000 samples at 8000 a second.
            var response = Send(HttpMethod.Post, $"api/v1.1-mb/mp/MediaItems/CreateWithContent?name={name}&type=Commercials&duration=0", MEDIABOX, File("tone.wav", Wave(16000)));
            var created = Ok(response, HttpStatusCode.Created);
            Assert.Equal((name, 2000), ((string)created["name"], (int)created["duration"]));
            Assert.Equal($"/api/v1.1-mb/mp/MediaItems/{created["id"]}", response.Headers.Location.AbsolutePath);
            // The content read back is byte for byte the uploaded file.
            Assert.Equal(Wave(16000), Send(HttpMethod.Get, $"api/v1.1-mb/mp/MediaItems/{created["id"]}/Content", MEDIABOX).Content.ReadAsByteArrayAsync().Result);

            // The same name again gives 409, even with another file.
            Refused(Send(HttpMethod.Post, $"api/v1.1-mb/mp/MediaItems/CreateWithContent?name={name}&type=Commercials", MEDIABOX, File("tone.wav", Wave(8))),
                HttpStatusCode.Conflict, "already exists");
            // The check goes by the file name: valid WAV bytes named .txt are refused.
            Refused(Send(HttpMethod.Post, $"api/v1.1/mp/MediaItems/CreateWithContent?name={Unique("h11")}&type=Commercials", MELVENOR, File("notes.txt", Wave(8))),
                HttpStatusCode.BadRequest, "The extension must be one of (.mp3,.wav,.mp4)");
            // A zero-byte file is refused for its length.
            Refused(Send(HttpMethod.Post, $"api/v1.1/mp/MediaItems/CreateWithContent?name={Unique("h11")}&type=Commercials", MELVENOR, File("empty.MP3", new byte[0])),
                HttpStatusCode.BadRequest, "'Length' must be greater than '0'.");
        }

        [Fact]
        public void Update_changes_the_item_moves_it_to_the_category_of_its_type_and_checks_the_name_from_1_1()
        {
            var id = (int)Create("v1.1", MELVENOR, Unique("h11 update"))["id"];
            var name = Unique("h11 updated");
            // The id goes in the body, and version 1.0 is used, which does not check the name.
            var updated = Ok(Send(HttpMethod.Put, "api/v1/mp/MediaItems", MELVENOR, Json(new { id, name, type = "News", duration = 9000 })));
            Assert.Equal((name, "News", 9000), ((string)updated["name"], (string)updated["type"], (int)updated["duration"]));
            // lastModified is set by the update to a time within the last minute.
            Assert.True((DateTime)updated["lastModified"] > DateTime.Now.AddMinutes(-1));
            // Moved from the commercials category to the news one (category 2): the next read finds it there.
            Assert.Equal(new[] { id }, Ids(Ok(Send(HttpMethod.Get, $"api/v1.1/mp/MediaItems?IdsIncludeIn={id}&MediaTypes=News", MELVENOR))["pageItems"]));
            // Checked in the database: the item's link in PH_TO_ATTRVALS now points at category 2.
            Assert.Equal(2, _api.Sql.Connection().QuerySingle<int>("SELECT attrval_id FROM PH_TO_ATTRVALS WHERE ph_id = @id", new { id }));

            // The name of another item: 1.1 refuses it, 1.0 takes it.
            Refused(Send(HttpMethod.Put, "api/v1.1/mp/MediaItems", MELVENOR, Json(new { id, name = "Spring sale 30s", type = "News" })), HttpStatusCode.Conflict, "already exists");
            Assert.Equal("Spring sale 30s", (string)Ok(Send(HttpMethod.Put, "api/v1/mp/MediaItems", MELVENOR, Json(new { id, name = "Spring sale 30s", type = "News" })))["name"]);

            // Fields go in the query and the file in the form. 24000 samples give 3000 ms despite
            // duration=0, and the type goes back to Commercials.
            var with_content = Ok(Send(HttpMethod.Put, $"api/v1.1/mp/MediaItems/UpdateWithContent?id={id}&name={name}&type=Commercials&duration=0", MELVENOR, File("new.wav", Wave(24000))));
            Assert.Equal((name, "Commercials", 3000), ((string)with_content["name"], (string)with_content["type"], (int)with_content["duration"]));

            // Another user's item, no id, and a type with no category of the caller.
            Refused(Send(HttpMethod.Put, "api/v1.1/mp/MediaItems", MELVENOR, Json(new { id = 7, name = Unique("h11"), type = "Commercials" })), HttpStatusCode.NotFound, "MediaItem with id=7 not found");
            // An id of 0 counts as empty for the validator.
            Refused(Send(HttpMethod.Put, "api/v1.1/mp/MediaItems", MELVENOR, Json(new { id = 0, name = Unique("h11"), type = "Commercials" })), HttpStatusCode.BadRequest, "'Id' must not be empty.");
            // The caller has no category of type Jingles, so the move has nowhere to go.
            Refused(Send(HttpMethod.Put, "api/v1.1/mp/MediaItems", MELVENOR, Json(new { id, name = Unique("h11"), type = "Jingles" })), HttpStatusCode.BadRequest, "Category with type=Jingles not found");
        }

        [Fact]
        public void Content_is_uploaded_and_downloaded_whole_or_by_range()
        {
            var id = (int)Create("v1.1-mb", MEDIABOX, Unique("h11 content"))["id"];
            var uri = $"api/v1.1-mb/mp/MediaItems/{id}/Content";
            // No content yet: the content server's 404 comes through.
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, uri, MEDIABOX).StatusCode);

            var wave = Wave(16000);
            // The upload answers the item, with the duration taken from the file: 2000 ms.
            Assert.Equal(2000, (int)Ok(Send(HttpMethod.Put, uri, MEDIABOX, File("spot.wav", wave)))["duration"]);
            var whole = Send(HttpMethod.Get, uri, MEDIABOX);
            Assert.Equal(HttpStatusCode.OK, whole.StatusCode);
            Assert.Equal("audio/wav", whole.Content.Headers.ContentType.MediaType);
            Assert.Equal(wave, whole.Content.ReadAsByteArrayAsync().Result);

            // bytes=0-99 is inclusive, so 100 bytes come back, and Content-Range reports the full
            // length.
            var part = Send(HttpMethod.Get, uri, MEDIABOX, range: "bytes=0-99");
            Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
            Assert.Equal($"bytes 0-99/{wave.Length}", part.Content.Headers.ContentRange.ToString());
            Assert.Equal(wave.Take(100), part.Content.ReadAsByteArrayAsync().Result);
            // The test route downloads as API user 5 (MediaBox) without a key.
            var test_part = Send(HttpMethod.Get, $"api/Test/mp/MediaItems/{id}/Content", null, range: "bytes=100-");
            Assert.Equal(HttpStatusCode.PartialContent, test_part.StatusCode);
            Assert.Equal(wave.Skip(100), test_part.Content.ReadAsByteArrayAsync().Result);

            // Replacing the content; another user's item; a wrong extension.
            Assert.Equal(3000, (int)Ok(Send(HttpMethod.Put, uri, MEDIABOX, File("spot.wav", Wave(24000))))["duration"]);
            Refused(Send(HttpMethod.Put, "api/v1.1-mb/mp/MediaItems/9/Content", MEDIABOX, File("spot.wav", wave)), HttpStatusCode.NotFound, "MediaItem with id=9 not found");
            // For another user's item, the upload answers 404 while the download answers 400, both
            // with the same text.
            Refused(Send(HttpMethod.Get, "api/v1.1-mb/mp/MediaItems/9/Content", MEDIABOX), HttpStatusCode.BadRequest, "MediaItem with id=9 not found");
            // .ogg is not an accepted extension.
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Put, uri, MEDIABOX, File("spot.ogg", wave)).StatusCode);
        }

        [Fact]
        public void Delete_takes_the_item_out_of_the_callers_reads()
        {
            var id = (int)Create("v1", MELVENOR, Unique("h11 delete"))["id"];
            Ok(Send(HttpMethod.Delete, $"api/v1/mp/MediaItems/{id}", MELVENOR));
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, $"api/v1/mp/MediaItems/{id}", MELVENOR).StatusCode);
            Assert.DoesNotContain(id, Ids(Ok(Send(HttpMethod.Get, "api/v1/mp/MediaItems", MELVENOR))));
            // Once more, and another user's item.
            Refused(Send(HttpMethod.Delete, $"api/v1/mp/MediaItems/{id}", MELVENOR), HttpStatusCode.NotFound, $"MediaItem with id={id} not found");
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Delete, "api/v1.1-mb/mp/MediaItems/9", MEDIABOX).StatusCode);
        }

        [Fact]
        public void Usage_stat_and_removing_relative_spots_work_on_the_callers_player_plans()
        {
            var id = (int)Create("v1.1-mb", MEDIABOX, Unique("h11 spots"))["id"];
            // Two working days ahead (not 31 December, which has a clock of its own), the ads block at :15 of 08.
            DateTime NextWorkingDay(DateTime day)
            {
                // Steps at least one day forward, skipping Saturday, Sunday and 31 December; from
                // a Friday it returns the next Monday.
                do day = day.AddDays(1); while (day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday || (day.Month == 12 && day.Day == 31));
                return day;
            }
            // Both days lie more than a week ahead, and the usage stat below reports the plan as
            // future, not active.
            var first = NextWorkingDay(DateTime.Today.AddDays(7));
            var second = NextWorkingDay(first);
            // Block ids join the day as yyyy.MM.dd, the hour 08 and the block C01; the plan is
            // tied to player 1.
            var plan = Ok(Send(HttpMethod.Post, "api/v1.1-mb/rp/PlayerMediaPlans/Full", MEDIABOX, Json(new
            {
                mediaPlan = new { name = Unique("h11 plan"), scheduleId = 1, status = "New" },
                spots = new[] { new { blockId = $"{first:yyyy.MM.dd}_08_C01", mediaItemId = id }, new { blockId = $"{second:yyyy.MM.dd}_08_C01", mediaItemId = id } },
                mediaPlanToPlayerAndProfiles = new { playerIds = new[] { 1 }, playerProfileIds = new int[0] }
            })), HttpStatusCode.Created);
            // No spot was rejected, so the plan holds both positions.
            Assert.Empty(plan["spotUpdateResults"]["rejectedItems"]);
            var plan_id = (int)plan["mediaPlan"]["id"];

            // The item is asked for twice, plus 9. The answer has one entry per distinct id,
            // ordered by id, and 9 is in none of the caller's plans.
            var stat = Ok(Send(HttpMethod.Get, $"api/v1.1-mb/mp/MediaItems/GetMediaPlanUsageStat?ids={id}&ids=9&ids={id}", MEDIABOX));
            Assert.Equal(new[] { (id, false, true), (9, false, false) }.OrderBy(x => x.Item1),
                stat.Select(x => ((int)x["mediaItemId"], (bool)x["includedInActiveMp"], (bool)x["includedInFutureMp"])));
            // Another covenantee's plans are not looked at.
            Assert.False((bool)Ok(Send(HttpMethod.Get, $"api/v1.1-mb/mp/MediaItems/GetMediaPlanUsageStat?ids={id}", MEDIABOX_2))[0]["includedInFutureMp"]);

            // Spots after start_time go; the plan that is not the caller's is reported not found.
            var removed = Ok(Send(HttpMethod.Delete, $"api/v1.1-mb/mp/MediaItems/{id}/RemoveRelativeSpots?mediaplan_ids={plan_id}&mediaplan_ids=999999&start_time={second:yyyy-MM-dd}T00:00:00", MEDIABOX));
            Assert.Equal(new[] { plan_id }, removed["updatedItems"].Select(x => (int)x));
            Assert.Equal("999999 NotFound", string.Join(",", removed["rejectedItems"].Select(x => $"{x["item"]} {x["reasonType"]}")));
            using (var connection = _api.Sql.Connection())
            {
                // Exactly one position is left, on the first day, and the plan's end date has been
                // pulled back to that day.
                Assert.Equal(first, connection.QuerySingle<DateTime>("SELECT date FROM mp_positions WHERE mediaplans_id = @plan_id", new { plan_id }).Date);
                Assert.Equal(first, connection.QuerySingle<DateTime>("SELECT end_date FROM mp_mediaplans WHERE id = @plan_id", new { plan_id }).Date);
            }
            // Nothing left to remove for another user.
            Assert.Empty(Ok(Send(HttpMethod.Delete, $"api/v1.1-mb/mp/MediaItems/{id}/RemoveRelativeSpots", MEDIABOX_2))["updatedItems"]);
        }

        [Fact]
        public void Removing_relative_spots_keeps_the_item_of_the_spots_before_start_time()
        {
            var id = (int)Create("v1.1-mb", MEDIABOX, Unique("h11 kept"))["id"];
            // Eight days ahead, moved forward off weekends and 31 December.
            var first = DateTime.Today.AddDays(8);
            while (first.DayOfWeek == DayOfWeek.Saturday || first.DayOfWeek == DayOfWeek.Sunday || (first.Month == 12 && first.Day == 31)) first = first.AddDays(1);
            // The same item twice in one plan, in the ads block C01 of 09 and of 10; spots from 09:30 on are removed.
            var plan = Ok(Send(HttpMethod.Post, "api/v1.1-mb/rp/PlayerMediaPlans/Full", MEDIABOX, Json(new
            {
                mediaPlan = new { name = Unique("h11 kept plan"), scheduleId = 1, status = "New" },
                spots = new[] { new { blockId = $"{first:yyyy.MM.dd}_09_C01", mediaItemId = id }, new { blockId = $"{first:yyyy.MM.dd}_10_C01", mediaItemId = id } },
                mediaPlanToPlayerAndProfiles = new { playerIds = new int[0], playerProfileIds = new int[0] }
            })), HttpStatusCode.Created);
            var plan_id = (int)plan["mediaPlan"]["id"];

            // 09:30 falls between the 09 and 10 blocks, so only the 10 spot is removed.
            Ok(Send(HttpMethod.Delete, $"api/v1.1-mb/mp/MediaItems/{id}/RemoveRelativeSpots?mediaplan_ids={plan_id}&start_time={first:yyyy-MM-dd}T09:30:00", MEDIABOX));
            // Single demands exactly one spot left, and that spot must still carry the item.
            Assert.Equal(id, (int)Ok(Send(HttpMethod.Get, $"api/v1.1-mb/rp/PlayerMediaPlans/{plan_id}/Spots", MEDIABOX)).Single()["mediaItemId"]);
        }
    }
}
