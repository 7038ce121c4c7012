// Stand-in for SQL Server: listens on 127.0.0.1:1433 for the TDS protocol that System.Data.SqlClient
// speaks, and runs each statement on PostgreSQL through Npgsql, each SQL Server database (the
// connection's Initial Catalog) being a PostgreSQL schema of the same name. Only what ExportDoorDash
// sends is understood; the login's user and password are not checked.
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Threading;

namespace SqlServer
{
    class Program
    {
        // SQL_Latin1_General_CP1_CI_AS
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        static string _postgres;

        /// <param name="args">the Npgsql connection string of the PostgreSQL database that holds the schemas</param>
        static void Main(string[] args)
        {
            _postgres = args[0];
            using (var pg = new NpgsqlConnection(_postgres))
            {
                pg.Open();
                new NpgsqlCommand(Dialect.Functions, pg).ExecuteNonQuery();
            }

            var listener = new TcpListener(IPAddress.Loopback, 1433);
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:1433");
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            NpgsqlConnection pg = null;
            try
            {
                using (client)
                {
                    var tds = new Tds(client.GetStream());
                    byte type;
                    byte[] message;
                    while ((message = tds.Read(out type)) != null)
                    {
                        // Any other message type, such as an attention or a transaction manager
                        // request, gets no reply here, while SQL Server answers those, so a client
                        // waiting on one receives nothing.
                        if (type == 0x12)
                            tds.Send(Prelogin());
                        else if (type == 0x10)
                            pg = Login(tds, message);
                        else if (type == 0x01)
                            Execute(tds, pg, Batch(message), new Dictionary<string, int>(), new List<string>());
                        else if (type == 0x03)
                        {
                            var names = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                            var values = new List<string>();
                            var sql = Rpc(message, names, values);
                            Execute(tds, pg, sql, names, values);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // the client went away, or sent what this stand-in does not understand
                Console.WriteLine(ex.Message);
            }
            finally
            {
                pg?.Dispose();
            }
        }

        static byte[] Prelogin()
        {
            // The reply always refuses encryption, while SQL Server can negotiate TLS, so a client
            // that requires encryption cannot connect to this stub.
            var w = new Writer();
            // VERSION at offset 11, 6 bytes; ENCRYPTION at 17, 1 byte; terminator
            w.Bytes(0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF);
            w.Bytes(0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00);
            // ENCRYPT_NOT_SUP
            w.Bytes(0x02);
            return w.ToArray();
        }

        static NpgsqlConnection Login(Tds tds, byte[] login)
        {
            tds.PacketSize = BitConverter.ToInt32(login, 8);
            var database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), 2 * BitConverter.ToUInt16(login, 70));

            var w = new Writer();
            NpgsqlConnection pg = null;
            try
            {
                pg = new NpgsqlConnection(_postgres);
                pg.Open();
                // SQL Server rejects a login to a database that does not exist. PostgreSQL accepts
                // a search_path naming a missing schema, so such a login succeeds here and fails
                // only when a statement runs.
                new NpgsqlCommand(string.Format("SET search_path TO \"{0}\", public", database.Replace("\"", "\"\"")), pg).ExecuteNonQuery();

                // ENVCHANGE database
                w.Byte(0xE3).UShort(3 + 2 * database.Length).Byte(1).BVarchar(database).BVarchar("");
                // ENVCHANGE SQL collation
                w.Byte(0xE3).UShort(8).Byte(7).Byte(5).Bytes(Collation).Byte(0);
                // LOGINACK, TDS 7.4
                var name = "SqlServer stand-in";
                // The acknowledgement always claims TDS 7.4, whatever version the client asked for
                // in its login.
                w.Byte(0xAD).UShort(10 + 2 * name.Length).Byte(1).Bytes(0x74, 0x00, 0x00, 0x04).BVarchar(name).Bytes(15, 0, 0, 0);
                Done(w, 0, 0);
            }
            catch (Exception ex)
            {
                pg?.Dispose();
                pg = null;
                w = new Writer();
                Error(w, ex.Message);
            }

            tds.Send(w.ToArray());
            return pg;
        }

        static string Batch(byte[] message)
        {
            // ALL_HEADERS starts with its own total length
            var headers = BitConverter.ToInt32(message, 0);
            return Encoding.Unicode.GetString(message, headers, message.Length - headers);
        }

        /// <summary>
        /// An RPC of sp_executesql: the statement, its parameter declaration, then the named values,
        /// which go into the statement as $1, $2, ...
        /// </summary>
        static string Rpc(byte[] message, Dictionary<string, int> names, List<string> values)
        {
            var r = new Reader(message, BitConverter.ToInt32(message, 0));
            if (r.UShort() != 0xFFFF || r.UShort() != 10)
                throw new NotSupportedException("only sp_executesql is understood");
            r.UShort(); // option flags

            string sql = null;
            for (int i = 0; !r.End; i++)
            {
                var name = r.BVarchar();
                r.Byte(); // status flags
                var value = r.Value();
                if (i == 0)
                    sql = value;
                else if (i > 1)
                {
                    values.Add(value);
                    names[name.TrimStart('@')] = values.Count;
                }
            }

            return sql;
        }

        static void Execute(Tds tds, NpgsqlConnection pg, string sql, Dictionary<string, int> names, List<string> values)
        {
            var w = new Writer();
            try
            {
                using (var cmd = new NpgsqlCommand(Dialect.Translate(sql, names), pg))
                {
                    cmd.CommandTimeout = 0;
                    // untyped, so PostgreSQL converts the text by context as SQL Server converts nvarchar
                    foreach (var value in values)
                        cmd.Parameters.Add(new NpgsqlParameter { Value = (object)value ?? DBNull.Value, NpgsqlDbType = NpgsqlDbType.Unknown });

                    using (var reader = cmd.ExecuteReader())
                    {
                        do
                        {
                            var rows = new List<object[]>();
                            while (reader.Read())
                            {
                                var row = new object[reader.FieldCount];
                                reader.GetValues(row);
                                rows.Add(row);
                            }

                            Results(w, reader, rows);
                            // The DONE token always names SELECT as the command and counts the
                            // rows read. For an INSERT, UPDATE or DELETE it reports 0, where SQL
                            // Server reports the rows affected.
                            Done(w, 0x01 | 0x10, rows.Count);
                        } while (reader.NextResult());
                    }
                }

                Done(w, 0, 0);
            }
            catch (Exception ex) when (ex is NpgsqlException || ex is NotSupportedException || ex is InvalidCastException)
            {
                Console.WriteLine(ex.Message);
                w = new Writer();
                Error(w, ex.Message);
            }

            tds.Send(w.ToArray());
        }

        /// <summary>
        /// COLMETADATA and a ROW for each row: integers, bit, decimal, date and nvarchar.
        /// </summary>
        static void Results(Writer w, NpgsqlDataReader reader, List<object[]> rows)
        {
            var types = Enumerable.Range(0, reader.FieldCount).Select(reader.GetFieldType).ToArray();
            // numeric has no scale of its own: the column takes its values' largest
            var scales = Enumerable.Range(0, types.Length)
                .Select(c => rows.Select(row => row[c] is decimal ? (int)((decimal)row[c]).Scale : 0).DefaultIfEmpty(0).Max())
                .ToArray();

            w.Byte(0x81).UShort(types.Length);
            for (int c = 0; c < types.Length; c++)
            {
                // user type, flags: nullable
                w.Bytes(0, 0, 0, 0, 0x01, 0x00);
                var type = types[c];
                if (type == typeof(short) || type == typeof(int) || type == typeof(long))
                    w.Byte(0x26).Byte(Size(type));
                else if (type == typeof(bool))
                    w.Byte(0x68).Byte(1);
                else if (type == typeof(decimal))
                    w.Byte(0x6A).Byte(17).Byte(38).Byte(scales[c]);
                else if (type == typeof(DateOnly))
                    w.Byte(0x28);
                else if (type == typeof(string))
                    w.Byte(0xE7).UShort(8000).Bytes(Collation);
                else
                    throw new NotSupportedException(string.Format("column {0} of type {1}", reader.GetName(c), reader.GetDataTypeName(c)));
                w.BVarchar(reader.GetName(c));
            }

            foreach (var row in rows)
            {
                w.Byte(0xD1);
                for (int c = 0; c < types.Length; c++)
                {
                    var value = row[c];
                    if (value is DBNull)
                    {
                        if (types[c] == typeof(string))
                            w.UShort(0xFFFF);
                        else
                            w.Byte(0);
                    }
                    else if (value is short)
                        w.Byte(2).Bytes(BitConverter.GetBytes((short)value));
                    else if (value is int)
                        w.Byte(4).Bytes(BitConverter.GetBytes((int)value));
                    else if (value is long)
                        w.Byte(8).Bytes(BitConverter.GetBytes((long)value));
                    else if (value is bool)
                        w.Byte(1).Byte((bool)value ? 1 : 0);
                    else if (value is decimal)
                        w.Byte(17).Decimal((decimal)value, scales[c]);
                    else if (value is DateOnly)
                        w.Byte(3).Bytes(BitConverter.GetBytes(((DateOnly)value).DayNumber).Take(3).ToArray());
                    else
                    {
                        var bytes = Encoding.Unicode.GetBytes((string)value);
                        w.UShort(bytes.Length).Bytes(bytes);
                    }
                }
            }
        }

        static int Size(Type type)
        {
            return type == typeof(short) ? 2 : type == typeof(int) ? 4 : 8;
        }

        /// <summary>
        /// An ERROR token, then DONE with the error bit.
        /// </summary>
        static void Error(Writer w, string message)
        {
            var server = "SqlServer";
            w.Byte(0xAA).UShort(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * server.Length + 1 + 4);
            w.Bytes(BitConverter.GetBytes(50000)).Byte(1).Byte(16);
            w.UShort(message.Length).Bytes(Encoding.Unicode.GetBytes(message));
            w.BVarchar(server).BVarchar("").Bytes(BitConverter.GetBytes(1));
            Done(w, 0x02, 0);
        }

        static Writer Done(Writer w, int status, long rowCount)
        {
            // status, current command: SELECT, row count
            return w.Byte(0xFD).UShort(status).UShort(0xC1).Bytes(BitConverter.GetBytes(rowCount));
        }
    }

    /// <summary>
    /// TDS packets: an 8-byte header (type, status with 0x01 on the last packet of a message,
    /// big-endian length), then the payload.
    /// </summary>
    class Tds
    {
        private readonly Stream _stream;

        public int PacketSize { get; set; } = 4096;

        public Tds(Stream stream)
        {
            _stream = stream;
        }

        /// <summary>
        /// The payload of the next whole message, or null at the end of the stream.
        /// </summary>
        public byte[] Read(out byte type)
        {
            type = 0;
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                if (!Fill(header))
                    return null;
                type = header[0];
                var payload = new byte[(header[2] << 8 | header[3]) - 8];
                if (!Fill(payload))
                    return null;
                message.Write(payload, 0, payload.Length);
            } while ((header[1] & 0x01) == 0);

            return message.ToArray();
        }

        bool Fill(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                if ((n = _stream.Read(buffer, read, buffer.Length - read)) == 0)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Sends a reply (tabular result) in packets of at most PacketSize bytes.
        /// </summary>
        public void Send(byte[] payload)
        {
            var chunk = PacketSize - 8;
            byte id = 1;
            for (int offset = 0; offset == 0 || offset < payload.Length; offset += chunk, id++)
            {
                var length = Math.Min(chunk, payload.Length - offset);
                var last = offset + length >= payload.Length;
                // The SPID field is always 0, where SQL Server puts the session's id there.
                _stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id, 0 }, 0, 8);
                _stream.Write(payload, offset, length);
            }

            _stream.Flush();
        }
    }

    class Writer
    {
        private readonly MemoryStream _buffer = new MemoryStream();

        public Writer Byte(int value)
        {
            _buffer.WriteByte((byte)value);
            return this;
        }

        public Writer Bytes(params byte[] bytes)
        {
            _buffer.Write(bytes, 0, bytes.Length);
            return this;
        }

        public Writer UShort(int value)
        {
            return Bytes(BitConverter.GetBytes((ushort)value));
        }

        public Writer BVarchar(string value)
        {
            return Byte(value.Length).Bytes(Encoding.Unicode.GetBytes(value));
        }

        /// <summary>
        /// A DECIMALN value of length 17: the sign (1 positive), then the value times 10^scale as a
        /// 16-byte little-endian integer.
        /// </summary>
        public Writer Decimal(decimal value, int scale)
        {
            var bits = decimal.GetBits(value);
            var magnitude = new BigInteger((uint)bits[0]) | new BigInteger((uint)bits[1]) << 32 | new BigInteger((uint)bits[2]) << 64;
            magnitude *= BigInteger.Pow(10, scale - value.Scale);
            var bytes = new byte[16];
            magnitude.ToByteArray(true, false).CopyTo(bytes, 0);
            return Byte(value < 0 ? 0 : 1).Bytes(bytes);
        }

        public byte[] ToArray()
        {
            return _buffer.ToArray();
        }
    }

    class Reader
    {
        private readonly byte[] _data;
        private int _position;

        public Reader(byte[] data, int position)
        {
            _data = data;
            _position = position;
        }

        public bool End => _position >= _data.Length;

        public byte Byte()
        {
            return _data[_position++];
        }

        public ushort UShort()
        {
            _position += 2;
            return BitConverter.ToUInt16(_data, _position - 2);
        }

        public string Unicode(int bytes)
        {
            _position += bytes;
            return Encoding.Unicode.GetString(_data, _position - bytes, bytes);
        }

        public string BVarchar()
        {
            return Unicode(2 * Byte());
        }

        /// <summary>
        /// A parameter's TYPE_INFO and value: nvarchar, PLP when its length is max.
        /// </summary>
        public string Value()
        {
            var type = Byte();
            // SQL Server accepts parameters of any type, but this stub takes only nvarchar ones
            // and rejects the rest.
            if (type != 0xE7)
                throw new NotSupportedException(string.Format("parameter type 0x{0:X2}", type));

            var maxLength = UShort();
            _position += 5; // collation
            if (maxLength != 0xFFFF)
            {
                var length = UShort();
                return length == 0xFFFF ? null : Unicode(length);
            }

            // PLP: the total length (all ones: null), then chunks, each with its length, up to an empty one
            var total = BitConverter.ToUInt64(_data, _position);
            _position += 8;
            if (total == ulong.MaxValue)
                return null;
            var text = new StringBuilder();
            for (int chunk; (chunk = BitConverter.ToInt32(_data, _position)) > 0;)
            {
                _position += 4;
                text.Append(Unicode(chunk));
            }

            _position += 4;
            return text.ToString();
        }
    }
}
