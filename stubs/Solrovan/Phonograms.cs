// Part of the Solrovan content server stand-in: phonograms (PH rows and their category links in the database, content bytes in a folder).
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;

namespace SolrovanStandIn
{
    /// <summary>The PH columns that the stand-in reads and writes.</summary>
    public class PhRow
    {
        public int id { get; set; }
        public string Name { get; set; }
        public string FileName { get; set; }
        public int Duration { get; set; }
        public int Type { get; set; }
        public int StartNext { get; set; }
        public int Ph_Start { get; set; }
        public int Ph_Stop { get; set; }
        public int Freq { get; set; }
        public int SmplSize { get; set; }
        public DateTime ModifyDate { get; set; }
        public int StartThis { get; set; }
    }

    public class PhonogramStore
    {
        private const string PH_SELECT = @"
SELECT id, Name, FileName, Duration, Type, StartNext, Ph_Start, Ph_Stop, Freq, SmplSize, ModifyDate, StartThis
FROM PH WHERE id = @id";

        private const string PH_INSERT = @"
INSERT INTO PH (Name, FileName, Duration, Type, StartNext, Ph_Start, Ph_Stop, Freq, SmplSize, ModifyDate, Deleted, StartThis, Archive)
OUTPUT INSERTED.id
VALUES (@Name, @FileName, @Duration, @Type, @StartNext, @Ph_Start, @Ph_Stop, @Freq, @SmplSize, @ModifyDate, 0, @StartThis, 0)";

        private readonly StandInSettings _settings;

        public PhonogramStore(StandInSettings settings)
        {
            _settings = settings;
        }

        /// <summary>POST api/Phonogram?category_id: body {"name", "runtime_planned"}; the type is the category's.</summary>
        public async Task<IResult> CreateWithoutContentAsync(int category_id, HttpRequest request)
        {
            using var body = await JsonDocument.ParseAsync(request.Body);
            await using var connection = await OpenAsync();
            var category_type = await GetCategoryTypeAsync(connection, null, category_id);
            if (category_type == null)
                return NotFound($"Category with id={category_id} not found");

            var ph = new PhRow
            {
                Name = Wire.GetString(body.RootElement, "name"),
                FileName = "",
                Duration = Wire.GetInt(body.RootElement, "runtime_planned") ?? 0,
                Type = category_type.Value,
                ModifyDate = DateTime.Now
            };
            await InsertAsync(connection, ph, category_id);
            return Results.Json(PhonogramDto.From(ph));
        }

        /// <summary>POST api/Phonograms?file_name&amp;category_id: the body is the content.</summary>
        public async Task<IResult> CreateWithContentAsync(string file_name, int category_id, HttpRequest request)
        {
            await using var connection = await OpenAsync();
            var category_type = await GetCategoryTypeAsync(connection, null, category_id);
            if (category_type == null)
                return NotFound($"Category with id={category_id} not found");

            var temp_path = await SaveBodyAsync(request);
            try
            {
                var ph = new PhRow
                {
                    Name = Path.GetFileNameWithoutExtension(file_name),
                    FileName = file_name,
                    Type = category_type.Value,
                    ModifyDate = DateTime.Now
                };
                ReadWaveInfo(temp_path, ph);
                await InsertAsync(connection, ph, category_id);
                File.Move(temp_path, ContentPath(ph.id), true);
                return Results.Json(PhonogramDto.From(ph));
            }
            finally
            {
                File.Delete(temp_path);
            }
        }

        /// <summary>PUT api/Phonogram/{id}?file_name: the body replaces the content.</summary>
        public async Task<IResult> UploadContentAsync(int id, string file_name, HttpRequest request)
        {
            await using var connection = await OpenAsync();
            var ph = await connection.QuerySingleOrDefaultAsync<PhRow>(PH_SELECT, new { id });
            if (ph == null)
                return NotFound($"Phonogram with id={id} not found");

            var temp_path = await SaveBodyAsync(request);
            try
            {
                // Offsets belong to the old content.
                ph.FileName = file_name;
                ph.Freq = ph.SmplSize = ph.Ph_Start = ph.Ph_Stop = ph.StartThis = ph.StartNext = 0;
                ph.ModifyDate = DateTime.Now;
                ReadWaveInfo(temp_path, ph);
                await connection.ExecuteAsync(@"
UPDATE PH SET FileName = @FileName, Duration = @Duration, Freq = @Freq, SmplSize = @SmplSize, Ph_Start = @Ph_Start,
    Ph_Stop = @Ph_Stop, StartThis = @StartThis, StartNext = @StartNext, ModifyDate = @ModifyDate
WHERE id = @id", ph);
                File.Move(temp_path, ContentPath(id), true);
                return Results.Json(PhonogramDto.From(ph));
            }
            finally
            {
                File.Delete(temp_path);
            }
        }

        /// <summary>GET api/Download/{id}: the content, with Range answered by 206 or 416.</summary>
        public async Task<IResult> DownloadAsync(int id)
        {
            await using var connection = await OpenAsync();
            var ph = await connection.QuerySingleOrDefaultAsync<PhRow>(PH_SELECT, new { id });
            var path = ContentPath(id);
            if (ph == null || !File.Exists(path))
                return NotFound($"Content of phonogram with id={id} not found");

            return Results.File(path, "application/octet-stream", enableRangeProcessing: true);
        }

        /// <summary>
        /// POST api/Phonograms/Actions/Category: body {"action", "category_id", "ph_ids"}. Move takes
        /// the phonograms out of their other categories into this one, Copy makes a new phonogram
        /// (row and content) in it, Add links them to it as well, Remove unlinks them from it. Moved
        /// and copied phonograms take the category's type.
        /// </summary>
        public async Task<IResult> CategoryActionAsync(HttpRequest request)
        {
            using var body = await JsonDocument.ParseAsync(request.Body);
            var root = body.RootElement;
            var action = GetActionType(Wire.Find(root, "action"));
            var category_id = Wire.GetInt(root, "category_id");
            if (action == ActionType.None || category_id == null)
                return Problem(StatusCodes.Status400BadRequest, "Category action needs action and category_id");

            await using var connection = await OpenAsync();
            await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync();
            var category_type = await GetCategoryTypeAsync(connection, transaction, category_id.Value);
            if (category_type == null)
                return NotFound($"Category with id={category_id} not found");

            foreach (var ph_id in Wire.GetInts(root, "ph_ids"))
            {
                var ph = await connection.QuerySingleOrDefaultAsync<PhRow>(PH_SELECT, new { id = ph_id }, transaction);
                if (ph == null)
                    return NotFound($"Phonogram with id={ph_id} not found");

                switch (action)
                {
                    case ActionType.Move:
                        await connection.ExecuteAsync("DELETE FROM PH_TO_ATTRVALS WHERE ph_id = @ph_id AND attrval_id <> @category_id",
                            new { ph_id, category_id }, transaction);
                        await LinkAsync(connection, transaction, ph_id, category_id.Value);
                        await connection.ExecuteAsync("UPDATE PH SET Type = @type, ModifyDate = @modify_date WHERE id = @id",
                            new { type = category_type.Value, modify_date = DateTime.Now, id = ph_id }, transaction);
                        break;
                    case ActionType.Copy:
                        ph.Type = category_type.Value;
                        ph.ModifyDate = DateTime.Now;
                        await InsertAsync(connection, ph, category_id.Value, transaction);
                        if (File.Exists(ContentPath(ph_id)))
                            File.Copy(ContentPath(ph_id), ContentPath(ph.id), true);
                        break;
                    case ActionType.Add:
                        await LinkAsync(connection, transaction, ph_id, category_id.Value);
                        break;
                    case ActionType.Remove:
                        await connection.ExecuteAsync("DELETE FROM PH_TO_ATTRVALS WHERE ph_id = @ph_id AND attrval_id = @category_id",
                            new { ph_id, category_id }, transaction);
                        break;
                }
            }

            await transaction.CommitAsync();
            return Results.Ok();
        }

        private async Task<SqlConnection> OpenAsync()
        {
            var connection = new SqlConnection(_settings.ConnectionString);
            await connection.OpenAsync();
            return connection;
        }

        private string ContentPath(int id) => Path.Combine(_settings.ContentFolder, id.ToString());

        private static Task<int?> GetCategoryTypeAsync(SqlConnection connection, SqlTransaction transaction, int category_id)
        {
            return connection.QuerySingleOrDefaultAsync<int?>("SELECT Type FROM ATTRIB_VALS WHERE id = @id", new { id = category_id }, transaction);
        }

        /// <summary>Adds the PH row and its link to the category; ph.id takes the new id.</summary>
        private async Task InsertAsync(SqlConnection connection, PhRow ph, int category_id, SqlTransaction transaction = null)
        {
            var own_transaction = transaction == null ? (SqlTransaction)await connection.BeginTransactionAsync() : null;
            ph.id = await connection.ExecuteScalarAsync<int>(PH_INSERT, ph, transaction ?? own_transaction);
            await LinkAsync(connection, transaction ?? own_transaction, ph.id, category_id);
            if (own_transaction != null)
                await own_transaction.CommitAsync();
        }

        private static async Task LinkAsync(SqlConnection connection, SqlTransaction transaction, int ph_id, int category_id)
        {
            var linked = await connection.ExecuteScalarAsync<int>(
                "SELECT COUNT(id) FROM PH_TO_ATTRVALS WHERE ph_id = @ph_id AND attrval_id = @category_id", new { ph_id, category_id }, transaction);
            if (linked == 0)
                await connection.ExecuteAsync(
                    "INSERT INTO PH_TO_ATTRVALS (ph_id, attrval_id) VALUES (@ph_id, @category_id)", new { ph_id, category_id }, transaction);
        }

        private static ActionType GetActionType(JsonElement? value)
        {
            if (value?.ValueKind == JsonValueKind.Number)
                return (ActionType)value.Value.GetInt32();
            return Enum.TryParse<ActionType>(value?.GetString(), true, out var action) ? action : ActionType.None;
        }

        private async Task<string> SaveBodyAsync(HttpRequest request)
        {
            var temp_path = Path.Combine(_settings.ContentFolder, Guid.NewGuid().ToString("N") + ".part");
            await using (var file = File.Create(temp_path))
                await request.Body.CopyToAsync(file);
            return temp_path;
        }

        /// <summary>
        /// A RIFF/WAVE file gives Freq (samples per second), SmplSize (samples) and Duration (ms);
        /// any other content leaves them as they are.
        /// </summary>
        private static void ReadWaveInfo(string path, PhRow ph)
        {
            using var reader = new BinaryReader(File.OpenRead(path));
            if (reader.BaseStream.Length < 12
                || Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF"
                || reader.ReadInt32() == 0
                || Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE")
                return;

            int sample_rate = 0, block_align = 0;
            while (reader.BaseStream.Length - reader.BaseStream.Position >= 8)
            {
                var chunk_id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                var chunk_size = reader.ReadInt32();
                var chunk_end = reader.BaseStream.Position + chunk_size + (chunk_size & 1);
                if (chunk_id == "fmt " && chunk_size >= 16)
                {
                    reader.ReadInt16();
                    reader.ReadInt16();
                    sample_rate = reader.ReadInt32();
                    reader.ReadInt32();
                    block_align = reader.ReadInt16();
                }
                else if (chunk_id == "data" && sample_rate > 0 && block_align > 0)
                {
                    ph.Freq = sample_rate;
                    ph.SmplSize = chunk_size / block_align;
                    ph.Duration = (int)(ph.SmplSize * 1000L / sample_rate);
                    return;
                }
                reader.BaseStream.Position = chunk_end;
            }
        }

        public static IResult NotFound(string title) => Problem(StatusCodes.Status404NotFound, title);

        public static IResult Problem(int status, string title) => Results.Problem(statusCode: status, title: title);
    }
}
