// Stand-in for SQL Server (see Program.cs): one client connection, on its own thread. Speaks TDS 7.4 (MS-TDS) without
// TLS: PRELOGIN, LOGIN7, SQLBatch, RPC (sp_executesql), transaction manager requests and attention; hands every
// statement to an ISqlSession of the engine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    internal class TdsConnection
    {
        private const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, TransactionManager = 0x0E, Reply = 0x04;
        private const byte StatusEom = 0x01, StatusIgnore = 0x02, StatusReset = 0x08, StatusResetSkipTran = 0x10;
        private static int _nextSpid = 51;

        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly ISqlEngine _engine;
        private readonly int _spid = Interlocked.Increment(ref _nextSpid);
        private ISqlSession _session;
        private int _packetSize = 4096;
        private long _transactionId;
        private byte[] _transactionDescriptor = new byte[0];

        public TdsConnection(TcpClient client, ISqlEngine engine)
        {
            _client = client;
            _client.NoDelay = true;
            _stream = client.GetStream();
            _engine = engine;
        }

        public void Start()
        {
            new Thread(Run) { IsBackground = true, Name = "tds-" + _spid }.Start();
        }

        private void Run()
        {
            try
            {
                if (!Login()) return;
                while (true)
                {
                    var (type, status, payload) = ReadMessage();
                    if (payload == null) return;
                    if ((status & StatusIgnore) != 0) continue;
                    var w = new TdsWriter();
                    if ((status & (StatusReset | StatusResetSkipTran)) != 0 && type != Attention)
                    {
                        _session.Reset();
                        w.EnvChange(18, new byte[0], new byte[0]);
                        if (!_session.InTransaction) _transactionDescriptor = new byte[0];
                    }
                    switch (type)
                    {
                        case SqlBatch: Batch(w, payload); break;
                        case Rpc: Call(w, payload); break;
                        case TransactionManager: Transaction(w, payload); break;
                        // Attention is answered with a DONE that carries only the attention flag.
                        // Each request runs to its end before the next message is read, so nothing
                        // is cancelled here, whereas SQL Server stops the running request.
                        case Attention: w.DoneToken(TdsWriter.Done, TdsWriter.DoneAttn, 0, 0); break;
                        default:
                            Console.Error.WriteLine($"sql stand-in: unsupported TDS message type 0x{type:X2}; closing the connection");
                            return;
                    }
                    Send(w.ToArray());
                }
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
            {
                // the client went away
            }
            catch (InvalidDataException ex)
            {
                Console.Error.WriteLine("sql stand-in: connection " + _spid + ": " + ex.Message);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("sql stand-in: connection " + _spid + " failed: " + ex);
            }
            finally
            {
                try { _session?.Dispose(); } catch (Exception ex) { Console.Error.WriteLine("sql stand-in: " + ex.Message); }
                _client.Close();
            }
        }

        // ---- packets ----

        private (byte type, byte status, byte[] payload) ReadMessage()
        {
            var header = new byte[8];
            var body = new MemoryStream();
            byte type = 0, first_status = 0;
            for (bool first = true; ; first = false)
            {
                if (!ReadFully(header, 8)) return (0, 0, null);
                // A TLS handshake ends the connection, and PRELOGIN answers that encryption is not
                // supported, whereas SQL Server negotiates TLS during PRELOGIN.
                if (first && header[0] == 0x16)
                    throw new InvalidDataException("the client starts TLS (Encrypt=Strict); the stand-in speaks no TLS: connect with Encrypt=False");
                int length = (header[2] << 8) | header[3];
                if (length < 8) throw new InvalidDataException("bad TDS packet length " + length);
                var data = new byte[length - 8];
                if (!ReadFully(data, data.Length)) return (0, 0, null);
                body.Write(data, 0, data.Length);
                if (first) { type = header[0]; first_status = header[1]; }
                if ((header[1] & StatusEom) != 0) return (type, (byte)(first_status | (header[1] & StatusIgnore)), body.ToArray());
            }
        }

        private bool ReadFully(byte[] buffer, int count)
        {
            for (int read = 0; read < count;)
            {
                int n = _stream.Read(buffer, read, count - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }

        private void Send(byte[] payload)
        {
            int chunk = _packetSize - 8;
            byte packet_id = 1;
            var packet = new byte[_packetSize];
            for (int offset = 0; ; offset += chunk)
            {
                int len = Math.Min(chunk, payload.Length - offset);
                bool last = offset + len >= payload.Length;
                packet[0] = Reply; packet[1] = last ? StatusEom : (byte)0;
                packet[2] = (byte)((len + 8) >> 8); packet[3] = (byte)(len + 8);
                packet[4] = (byte)(_spid >> 8); packet[5] = (byte)_spid; packet[6] = packet_id++; packet[7] = 0;
                Array.Copy(payload, offset, packet, 8, len);
                _stream.Write(packet, 0, len + 8);
                if (last) break;
            }
        }

        // ---- PRELOGIN and LOGIN7 ----

        private bool Login()
        {
            var (type, _, payload) = ReadMessage();
            if (payload == null) return false;
            if (type != PreLogin) throw new InvalidDataException($"expected PRELOGIN, got message type 0x{type:X2}");
            for (int i = 0; i + 5 <= payload.Length && payload[i] != 0xFF; i += 5)
            {
                int offset = (payload[i + 1] << 8) | payload[i + 2];
                if (payload[i] == 1 && offset < payload.Length && (payload[offset] == 1 || payload[offset] == 3))
                    Console.Error.WriteLine("sql stand-in: the client demands encryption, which the stand-in does not support: connect with Encrypt=False");
            }
            // VERSION 16.0.4000, ENCRYPTION = ENCRYPT_NOT_SUP, INSTOPT = 0 (instance matches), THREADID (empty), MARS off
            var options = new (byte token, byte[] data)[] { (0, new byte[] { 16, 0, 0x0F, 0xA0, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (3, new byte[0]), (4, new byte[] { 0 }) };
            var w = new TdsWriter();
            int data_offset = options.Length * 5 + 1;
            foreach (var (token, data) in options)
            {
                w.Byte(token); w.Byte((byte)(data_offset >> 8)); w.Byte((byte)data_offset); w.Byte(0); w.Byte((byte)data.Length);
                data_offset += data.Length;
            }
            w.Byte(0xFF);
            foreach (var (_, data) in options) w.Bytes(data);
            Send(w.ToArray());

            (type, _, payload) = ReadMessage();
            if (payload == null) return false;
            if (type != Login7) throw new InvalidDataException($"expected LOGIN7, got message type 0x{type:X2} (does the client demand encryption?)");
            var r = new TdsReader(payload);
            r.Position = 8;
            int packet_size = r.Int();
            // Only the packet size and the database name are read from LOGIN7, so any user name
            // and password is accepted, whereas SQL Server checks the credentials and fails a bad
            // login with error 18456.
            r.Position = 68;
            int db_offset = r.UShort(), db_length = r.UShort();
            // The database name is used as given without checking that it exists, whereas SQL
            // Server refuses a login to a database it cannot open (error 4060).
            string database = db_length > 0 ? Encoding.Unicode.GetString(payload, db_offset, 2 * db_length) : "master";
            int new_packet_size = packet_size == 0 ? 4096 : Math.Clamp(packet_size, 512, 32767);

            _session = _engine.OpenSession();
            w = new TdsWriter();
            w.EnvChange(1, database, "master");
            w.EnvChange(7, TdsWriter.Collation, new byte[0]);
            // The language is always reported as us_english and the one the client asks for in
            // LOGIN7 is ignored, whereas SQL Server applies the requested language.
            w.EnvChange(2, "us_english", "");
            w.LoginAck();
            w.EnvChange(4, new_packet_size.ToString(), _packetSize.ToString());
            w.DoneToken(TdsWriter.Done, 0, 0, 0);
            Send(w.ToArray());
            _packetSize = new_packet_size;
            return true;
        }

        // ---- requests ----

        private void Batch(TdsWriter w, byte[] payload)
        {
            var r = new TdsReader(payload);
            r.SkipAllHeaders();
            string sql = r.Unicode((payload.Length - r.Position) / 2);
            Statements(w, sql, new List<SqlParam>(), TdsWriter.Done);
        }

        private void Call(TdsWriter w, byte[] payload)
        {
            var r = new TdsReader(payload);
            r.SkipAllHeaders();
            ushort name_length = r.UShort();
            // Of the procedures sent by ProcID, only 10 is recognized. Any other, such as
            // sp_prepare or sp_execute, ends in error 2812, whereas SQL Server runs every
            // well-known ProcID.
            string proc = name_length == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "#proc") : r.Unicode(name_length);
            r.UShort();  // option flags
            var parameters = new List<SqlParam>();
            try
            {
                // Only the first RPC of a message is run, and any RPCs after a batch separator are
                // dropped, whereas SQL Server executes each RPC in the batch.
                while (!r.AtEnd)
                {
                    // TDS 7.2+ separates batched RPCs with 0xFF (and 0xFE for NoExec); SqlClient sends one per message
                    if (parameters.Count > 0 && (payload[r.Position] == 0xFF || payload[r.Position] == 0xFE)) break;
                    parameters.Add(r.Param());
                }
            }
            catch (SqlServerException ex)
            {
                Fail(w, ex, TdsWriter.DoneProc);
                return;
            }
            string bare = proc.StartsWith("sys.", StringComparison.OrdinalIgnoreCase) ? proc.Substring(4) : proc;
            // Only sp_executesql is run. Any other procedure name gets error 2812, even one that
            // SQL Server would find and execute.
            if (!bare.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || parameters.Count == 0)
            {
                Fail(w, new SqlServerException(2812, $"Could not find stored procedure '{proc}'."), TdsWriter.DoneProc);
                return;
            }
            string sql = parameters[0].Value as string ?? "";
            // parameters[1] is the @params declaration; the values follow
            var values = parameters.Count > 2 ? parameters.GetRange(2, parameters.Count - 2) : new List<SqlParam>();
            if (Statements(w, sql, values, TdsWriter.DoneInProc))
            {
                w.ReturnStatus(0);
                w.DoneToken(TdsWriter.DoneProc, 0, 0, 0);
            }
        }

        /// <summary>Runs the statements and writes their results; each ends with a DONE (batch) or DONEINPROC (RPC).</summary>
        private bool Statements(TdsWriter w, string sql, List<SqlParam> parameters, byte done_token)
        {
            long start = w.Length;
            try
            {
                var results = _session.Execute(sql, parameters);
                for (int i = 0; i < results.Count; i++)
                {
                    var result = results[i];
                    bool more = i < results.Count - 1 || done_token == TdsWriter.DoneInProc;
                    ushort status = more ? TdsWriter.DoneMore : (ushort)0;
                    long count = result.RowsAffected;
                    ushort cur_cmd = 0xC5;  // DML statement
                    if (result.Columns != null)
                    {
                        var wires = TdsWriter.Plan(result.Columns, result.Rows);
                        w.ColMetadata(result.Columns, wires);
                        foreach (var row in result.Rows) w.Row(wires, row);
                        if (count < 0) { count = result.Rows.Count; cur_cmd = 0xC1; }  // SELECT
                    }
                    if (count >= 0) status |= TdsWriter.DoneCount; else { count = 0; cur_cmd = 0; }
                    w.DoneToken(done_token, status, cur_cmd, count);
                }
                if (results.Count == 0 && done_token == TdsWriter.Done) w.DoneToken(TdsWriter.Done, 0, 0, 0);
                return true;
            }
            catch (Exception ex)
            {
                w.Truncate(start);
                Fail(w, ex, done_token == TdsWriter.DoneInProc ? TdsWriter.DoneProc : TdsWriter.Done);
                return false;
            }
        }

        private void Fail(TdsWriter w, Exception ex, byte done_token)
        {
            var sql_ex = ex as SqlServerException;
            if (sql_ex == null) Console.Error.WriteLine("sql stand-in: " + ex);
            w.Error(sql_ex?.Number ?? 50000, 1, sql_ex?.Severity ?? 16, ex.Message, 1);
            w.DoneToken(done_token, TdsWriter.DoneError, 0, 0);
        }

        private void Transaction(TdsWriter w, byte[] payload)
        {
            var r = new TdsReader(payload);
            r.SkipAllHeaders();
            ushort request = r.UShort();
            try
            {
                switch (request)
                {
                    case 5:  // TM_BEGIN_XACT
                        _session.BeginTransaction();
                        _transactionDescriptor = BitConverter.GetBytes(((long)_spid << 32) | ++_transactionId);
                        w.EnvChange(8, _transactionDescriptor, new byte[0]);
                        break;
                    case 7:  // TM_COMMIT_XACT
                    case 8:  // TM_ROLLBACK_XACT
                        if (!_session.InTransaction)
                            throw new SqlServerException(request == 7 ? 3902 : 3903, request == 7
                                ? "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION."
                                : "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                        if (request == 7) _session.Commit(); else _session.Rollback();
                        w.EnvChange((byte)(request == 7 ? 9 : 10), new byte[0], _transactionDescriptor);
                        _transactionDescriptor = new byte[0];
                        break;
                    default:
                        // Only begin, commit and rollback are handled. Other requests, such as a
                        // savepoint or a promote, get error 8009 here, whereas SQL Server supports
                        // them.
                        throw new SqlServerException(8009, $"The transaction manager request {request} is not supported by the stand-in.");
                }
                w.DoneToken(TdsWriter.Done, 0, 0, 0);
            }
            catch (Exception ex)
            {
                Fail(w, ex, TdsWriter.Done);
            }
        }
    }
}
