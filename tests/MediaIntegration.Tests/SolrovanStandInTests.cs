using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using CommonUtils.Exceptions;
using Dapper;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.DtoModels.SolrovanRestApi;
using MediaIntegration.Domain.D2Models.Enums;
using MediaIntegration.Infrastructure.Services;
using MediaIntegration.Tests.Fixtures;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace MediaIntegration.Tests
{
    /// <summary>The Solrovan content server stand-in through the program's own SolrovanRestApiService, one test per
    /// kind of call, against the stand-ins started on free ports (SolrovanFixture).</summary>
    public class SolrovanStandInTests : IClassFixture<SolrovanFixture>
    {
        private readonly SolrovanFixture _fixture;
        private readonly SolrovanRestApiService _service;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own HttpClient and
        /// service, while SolrovanFixture, with its ports and database, is shared across the class.
        /// </summary>
        public SolrovanStandInTests(SolrovanFixture fixture)
        {
            _fixture = fixture;
            var configuration = new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string> { ["SolrovanRestApiServiceOptions:BaseAddress"] = fixture.BaseAddress })
                .Build();
            _service = new SolrovanRestApiService(new HttpClient(), new ApiServiceConfig(configuration));
        }

        [Fact]
        public async Task Create_without_content_adds_the_PH_row_with_its_category_link_and_type()
        {
            var category_id = NewCategory(MediaType.Jingles);

            // 15000 goes in as RuntimePlanned and must come back both in the DTO and as the
            // Duration column of the new PH row.
            var ph = await CreateWithoutContent(category_id, "Jingle one", 15000);

            Assert.True(ph.Id > 0);
            Assert.Equal(("Jingle one", MediaType.Jingles, 15000), (ph.Name, ph.Type, ph.RuntimePlanned));
            using var connection = _fixture.Sql.Connection();
            Assert.Equal(("Jingle one", 15000, 2), connection.QuerySingle<(string, int, int)>("SELECT Name, Duration, Type FROM PH WHERE id = @id", new { id = ph.Id }));
            Assert.Equal(new[] { category_id }, Links(ph.Id));
        }

        [Fact]
        public async Task Create_with_content_keeps_the_bytes_and_reads_the_wave_header()
        {
            // 8000 samples a second and 16000 samples, so the header alone gives 16000 * 1000 /
            // 8000 = 2000 ms, the Duration checked below.
            var bytes = Wave(8000, 16000);

            var ph = await _service.CreatePhonogramWithContent(new CreatePhonogramWithContentRequest
            {
                AuthRequest = Auth(), CategoryId = NewCategory(MediaType.Commercials), FormFile = FormFile("spot.wav", bytes)
            });

            // The name is the uploaded file name without its extension, and the type follows the
            // category's media type.
            Assert.Equal(("spot", "spot.wav", MediaType.Commercials), (ph.Name, ph.FileName, ph.Type));
            Assert.Equal((8000, 16000, 2000), (ph.Freq, ph.SmplSize, ph.Duration));
            // A null range downloads the whole content, which must equal the uploaded bytes one
            // for one.
            Assert.Equal(bytes, await Download(ph.Id, null));
        }

        [Fact]
        public async Task Upload_replaces_the_content_and_its_file_name()
        {
            var ph = await CreateWithoutContent(NewCategory(MediaType.Music), "Song", 180000);
            // Plain text has no RIFF header, so there is nothing to read from it, and the Duration
            // stays at the planned 180000.
            var bytes = Encoding.ASCII.GetBytes("no wave header here");

            var updated = await _service.UploadContent(new UploadContentRequest { AuthRequest = Auth(), Id = ph.Id, FormFile = FormFile("song.mp3", bytes) });

            Assert.Equal(("song.mp3", 180000), (updated.FileName, updated.Duration));
            Assert.Equal(bytes, await Download(ph.Id, null));
            using var connection = _fixture.Sql.Connection();
            // The new file name must reach the PH row itself, not only the returned DTO.
            Assert.Equal("song.mp3", connection.QuerySingle<string>("SELECT FileName FROM PH WHERE id = @id", new { id = ph.Id }));
        }

        [Fact]
        public async Task Download_with_a_range_answers_that_part_and_refuses_a_range_past_the_end()
        {
            // Byte i holds the value i, so any slice shows at once which offsets were served.
            var bytes = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
            var ph = await _service.CreatePhonogramWithContent(new CreatePhonogramWithContentRequest
            {
                AuthRequest = Auth(), CategoryId = NewCategory(MediaType.Commercials), FormFile = FormFile("data.mp3", bytes)
            });

            // HTTP ranges include both ends, so bytes=10-19 is 10 bytes, matching the C# slice
            // [10..20], whose end is excluded.
            var part = await _service.DownloadContent(DownloadRequest(ph.Id, "bytes=10-19"));
            Assert.Equal(10, part.Length);
            // The header reports the served span and the full size of 100 bytes.
            Assert.Equal("bytes 10-19/100", part.ContentRange.ToString());
            Assert.Equal("audio/mpeg", part.ContentType);
            Assert.Equal(bytes[10..20], ReadAll(part.FileStream));

            var refused = await Assert.ThrowsAsync<PublicBusinessException>(() => _service.DownloadContent(DownloadRequest(ph.Id, "bytes=500-600")));
            Assert.Equal(HttpStatusCode.RequestedRangeNotSatisfiable, refused.StatusCode);
        }

        [Fact]
        public async Task Category_actions_add_a_link_then_move_the_phonogram_out_of_its_other_categories()
        {
            // Two categories share one type and the third has another, so Move can be seen to
            // change the phonogram's type.
            int first = NewCategory(MediaType.Commercials), second = NewCategory(MediaType.Commercials), news = NewCategory(MediaType.News);
            var ph = await CreateWithoutContent(first, "Moving", 20000);

            // Add keeps the existing link and adds a second one; Links sorts the ids, and first
            // was created before second.
            Assert.True(await CategoryAction(ActionType.Add, second, ph.Id));
            Assert.Equal(new[] { first, second }, Links(ph.Id));

            // Move drops every other link and leaves only the target category.
            Assert.True(await CategoryAction(ActionType.Move, news, ph.Id));
            Assert.Equal(new[] { news }, Links(ph.Id));
            using var connection = _fixture.Sql.Connection();
            // The PH row's Type follows the category it was moved to.
            Assert.Equal((int)MediaType.News, connection.QuerySingle<int>("SELECT Type FROM PH WHERE id = @id", new { id = ph.Id }));
        }

        [Fact]
        public async Task Schedule_slices_place_the_spots_of_the_player_and_profile_plans_in_the_blocks_of_the_grid_day()
        {
            // The suffix keeps login, network, schedule and API key names unique across runs.
            var sfx = Guid.NewGuid().ToString("N");
            var day = new DateTime(2026, 12, 14);
            var user = Insert("USERS", new { Login = "slice" + sfx, password = "p" });
            var network = Insert("NETWORKS", new { name = "slice" + sfx });
            var schedule = Insert("SCHEDULES", new { name = "slice" + sfx, path = "p", network_id = network });
            var clock = Insert("GRID_CLOCKS", new { name = "clock", sch_id = schedule, network_id = network });
            // b_time and dur are milliseconds from the start of the hour: Ad A starts at 0 for 1
            // min, Ad B at 30 min for 2 min and News at 10 min for 5 min. Type 1 blocks get the
            // letter C and type 2 the letter N in the ids below.
            foreach (var (b_time, dur, type, name) in new[] { (0, 60000, 1, "Ad A"), (1800000, 120000, 1, "Ad B"), (600000, 300000, 2, "News") })
                Insert("GRID_BLOCKS", new { clock_id = clock, play_block_id = Insert("PLAY_BLOCKS", new { b_time, dur, type, name }) });
            var grid = Insert("GRIDS", new { name = "grid", bdate = new DateTime(2026, 1, 1), last_changed_dt = new DateTime(2026, 1, 1), network_id = network, schedule_id = schedule });
            // The template of the fixed date (hour 10) wins over the any-day template (hour 11).
            Insert("GRID_CLOCK_POS", new { day_id = Insert("GRID_DAYS", new { grid_id = grid, week_day = 0 }), clock_id = clock, hour_num = 11 });
            Insert("GRID_CLOCK_POS", new { day_id = Insert("GRID_DAYS", new { grid_id = grid, month_num = 12, month_day = 14 }), clock_id = clock, hour_num = 10 });
            // The rows below are media-plan data: a covenantee and a tariff scale that plans point
            // at, and a player on the schedule with a profile attached to it.
            var covenantee = Insert("mp_covenantees", new { users_id = user, name = "cov" });
            var scale = Insert("mp_tariff_scales", new { schedules_id = schedule, begin_date = day, type = (short)0, max_persent = (short)0, exchange = 0, default_scale = false });
            var player = Insert("dmdb_Players", new { name = "player", scheduleId = schedule });
            var profile = Insert("dmdb_PlayerProfiles", new { apiUserId = Insert("ApiUsers", new { name = "mb", type = 3, apiKey = "slice" + sfx }), name = "profile" });
            Insert("dmdb_Player_PlayerProfile", new { playerId = player, playerProfileId = profile });
            // Ad B (the second commercial block of hour 10) gets a 10 s spot from the player's plan; News a 4 s one from the profile's.
            var (player_plan, player_spot) = NewPlanWithSpot(user, covenantee, scale, schedule, day.AddHours(10), 1, 1, 80000);
            // 32000 / 8000 gives 4 s, placed in block type 2 at position 0, which is the first
            // news block.
            var (profile_plan, profile_spot) = NewPlanWithSpot(user, covenantee, scale, schedule, day.AddHours(10), 2, 0, 32000);
            Insert("dmdb_Player_MediaPlan", new { playerId = player, mediaPlanId = player_plan });
            Insert("dmdb_PlayerProfile_MediaPlan", new { playerProfileId = profile, mediaPlanId = profile_plan });

            // The player is linked to its own plan and, through its profile, to the profile's
            // plan, so its slice holds both spots.
            var by_player = (await _service.GetScheduleSliceByPlayerAsync(new ScheduleSliceByPlayerRequest { AuthRequest = Auth(), Id = player, Date = day })).ToList();
            var by_profile = (await _service.GetScheduleSliceByPlayerProfileAsync(new ScheduleSliceByPlayerProfileRequest { AuthRequest = Auth(), Id = profile, ScheduleId = schedule, Date = day })).ToList();

            // Ids are the day and hour followed by a type letter and an index, and the list is
            // ordered by type and then position, so News at 10:10 comes after Ad B at 10:30.
            Assert.Equal(new[] { "2026.12.14_10_C00", "2026.12.14_10_C01", "2026.12.14_10_N00" }, by_player.Select(x => x.Id));
            Assert.Equal(new[] { "Ad A", "Ad B", "News" }, by_player.Select(x => x.Name));
            Assert.Equal(new[] { BlockMediaType.Commercials, BlockMediaType.Commercials, BlockMediaType.News }, by_player.Select(x => x.Type));
            Assert.Equal(new[] { day.AddHours(10), day.AddHours(10.5), day.AddHours(10).AddMinutes(10) }, by_player.Select(x => x.StartDateTime));
            Assert.Equal(new[] { 60000, 120000, 300000 }, by_player.Select(x => x.FullTimeMs));
            // Free time is the block length less its spots: 120000 - 10000 = 110000 for Ad B and
            // 300000 - 4000 = 296000 for News.
            Assert.Equal(new[] { 60000, 110000, 296000 }, by_player.Select(x => x.FreeTimeMs));
            var item = Assert.Single(by_player[1].PlayerMediaItems);
            Assert.Equal((player_spot, player_plan, 10000, PlacementMethod.Unbound), (item.SpotId, item.MediaPlanId, item.Duration, item.PlacementMethod));
            Assert.Equal(profile_spot, Assert.Single(by_player[2].PlayerMediaItems).SpotId);

            // The profile's slice sees only the profile's plan, so Ad B stays wholly free at
            // 120000.
            Assert.Equal(new[] { 60000, 120000, 296000 }, by_profile.Select(x => x.FreeTimeMs));
            Assert.Equal(profile_spot, Assert.Single(by_profile[2].PlayerMediaItems).SpotId);
        }

        [Fact]
        public async Task License_key_is_refused_so_the_licence_stays_in_force()
        {
            var refused = await Assert.ThrowsAsync<PublicBusinessException>(() => _service.GetLicenseKey());
            Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        }

        private static AuthRequest Auth() => new AuthRequest { Login = "editor", Password = "secret" };

        private Task<PhonogramDto> CreateWithoutContent(int category_id, string name, int runtime_planned)
        {
            return _service.CreatePhonogramWithoutContent(new CreatePhonogramWithoutContentRequest
            {
                AuthRequest = Auth(), CategoryId = category_id, Phonogram = new PhonogramDto { Name = name, RuntimePlanned = runtime_planned }
            });
        }

        private Task<bool> CategoryAction(ActionType action, int category_id, int ph_id)
        {
            return _service.PhCategoryAction(new PhCategoryActionRequest
            {
                AuthRequest = Auth(), PhCategoryAction = new PhCategoryAction { Action = action, CategoryId = category_id, PhIds = new List<int> { ph_id } }
            });
        }

        private static DownloadContentRequest DownloadRequest(int id, string range) =>
            new DownloadContentRequest { AuthRequest = Auth(), Id = id, Name = "item", FileName = "item.mp3", Range = range };

        /// <summary>
        /// Reads the whole response stream into memory; a null range asks for the full content.
        /// </summary>
        private async Task<byte[]> Download(int id, string range) => ReadAll((await _service.DownloadContent(DownloadRequest(id, range))).FileStream);

        /// <summary>A plan with ignoreByMediaPlaner = 1 and one spot of a new PH (8000 samples a second) in the given block.</summary>
        private (int plan, int spot) NewPlanWithSpot(int user, int covenantee, int scale, int schedule, DateTime hour, int block_type, int position, int samples)
        {
            // The plan covers only the spot's day, from its midnight to the next midnight.
            var plan = Insert("mp_mediaplans", new
            {
                users_id = user, tariff_scales_id = scale, covenantees_id = covenantee, schedules_id = schedule, name = "plan", begin_date = hour.Date,
                end_date = hour.Date.AddDays(1), modify_date = hour.Date, status = 0, ignoreByMediaPlaner = true, mode = 0, force_simplified_state_check_mode = 0
            });
            // Duration and every trim column are 0, so the spot's length is carried only by
            // SmplSize at 8000 samples a second.
            var ph = Insert("PH", new { Name = "spot", FileName = "spot.wav", Duration = 0, Type = 1, StartNext = 0, Ph_Start = 0, Ph_Stop = 0, Freq = 8000, SmplSize = samples, Deleted = 0, StartThis = 0, Archive = 0 });
            // mp_phonograms ties the PH to the plan under plan number 1, the same plan_number the
            // position uses.
            Insert("mp_phonograms", new { ph_id = ph, mediaplan_id = plan, covenantee_id = covenantee, plan_number = (short)1, type = 0 });
            // The position names the hour, the block type and the index within that type;
            // block_number and plan_number are 1 for every spot made here.
            var spot = Insert("mp_positions", new
            {
                mediaplans_id = plan, users_id = user, date = hour, block_number = (short)1, plan_number = (short)1, version = 0, type = block_type,
                position, placementMethod = (int)PlacementMethod.Unbound, sort_position = 0
            });
            return (plan, spot);
        }

        /// <summary>
        /// A category is an ATTRIB_VALS row whose Type holds the MediaType as an int; the GUID
        /// keeps the names distinct.
        /// </summary>
        private int NewCategory(MediaType type) => Insert("ATTRIB_VALS", new { Name = "category " + Guid.NewGuid().ToString("N"), Type = (int)type });

        private int[] Links(int ph_id)
        {
            using var connection = _fixture.Sql.Connection();
            // Sorted so that tests can compare the result against ascending arrays.
            return connection.Query<int>("SELECT attrval_id FROM PH_TO_ATTRVALS WHERE ph_id = @ph_id", new { ph_id }).OrderBy(x => x).ToArray();
        }

        /// <summary>Inserts a row whose columns are the members of row, as parameters; returns its new id.</summary>
        private int Insert(string table, object row)
        {
            // Column names are the property names of the anonymous object, so they must match the
            // table's columns as spelled; Dapper binds each property to its @name parameter.
            var names = row.GetType().GetProperties().Select(x => x.Name).ToList();
            using var connection = _fixture.Sql.Connection();
            // The table name goes into the SQL text as it stands, while the values travel as
            // parameters. OUTPUT INSERTED.id returns the identity, which ExecuteScalar reads as
            // the first column of the first row.
            return connection.ExecuteScalar<int>(
                $"INSERT INTO {table} ({string.Join(", ", names)}) OUTPUT INSERTED.id VALUES ({string.Join(", ", names.Select(x => "@" + x))})", row);
        }

        /// <summary>A 16-bit mono RIFF/WAVE file of silence.</summary>
        private static byte[] Wave(int sample_rate, int samples)
        {
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            // The RIFF size counts what follows its own field: "WAVE" (4) + the fmt chunk (8 + 16)
            // + the data header (8) = 36, plus the sample bytes.
            writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(36 + samples * 2); writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // The fmt chunk is 16 bytes: format 1 (PCM), 1 channel, the rate, then bytes per
            // second = rate * 2 for 2-byte mono samples.
            writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(sample_rate); writer.Write(sample_rate * 2);
            // Block align 2 and 16 bits per sample, then a data chunk of samples * 2 bytes.
            writer.Write((short)2); writer.Write((short)16); writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(samples * 2);
            // All zero bytes, which is silence.
            writer.Write(new byte[samples * 2]);
            // Flushed before ToArray so that no written bytes are left in the writer.
            writer.Flush();
            return stream.ToArray();
        }

        /// <summary>
        /// The stream wraps the whole array; "form_file" is the form field name, and file_name is
        /// the name the service sees.
        /// </summary>
        private static IFormFile FormFile(string file_name, byte[] bytes) => new FormFile(new MemoryStream(bytes), 0, bytes.Length, "form_file", file_name);

        private static byte[] ReadAll(Stream stream)
        {
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        }
    }
}
