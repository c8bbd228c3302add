// Stand-in for Microsoft SQL Server: a small TDS 7.4 listener on 127.0.0.1 that the real
// System.Data.SqlClient connects to. It accepts any login without encryption and speaks only what
// the library's calls use: SQL batches, stored procedure RPCs and begin/commit/rollback. The SQL it
// runs is SQLite's; a batch "CREATE PROCEDURE name [parameters] AS body" stores the body, which an
// RPC of that name runs with the call's parameters bound by @name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

public class TdsServer
{
    static readonly byte[] NVarCharType = { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly Regex CreateProcedure = new Regex(@"^\s*CREATE\s+PROC(?:EDURE)?\s+(\S+)(.*?)\bAS\b(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    readonly string connectionString;
    long lastDescriptor;

    public TdsServer(string databaseFile)
    {
        connectionString = new SqliteConnectionStringBuilder { DataSource = databaseFile, Pooling = false }.ToString();
        using var db = new SqliteConnection(connectionString);
        db.Open();
        Run(db, "CREATE TABLE IF NOT EXISTS __procedures (name TEXT PRIMARY KEY COLLATE NOCASE, body TEXT NOT NULL)");
    }

    /// <summary>Listens on 127.0.0.1:port (0 takes a free port) and returns the port it got.</summary>
    public int Start(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    void Serve(TcpClient client)
    {
        using (client)
        using (var db = new SqliteConnection(connectionString))
        {
            db.Open();
            var stream = client.GetStream();
            try
            {
                while (true)
                {
                    var (type, data) = ReadMessage(stream);
                    var w = new BinaryWriter(new MemoryStream());
                    try
                    {
                        switch (type)
                        {
                            case 0x12: Prelogin(w); break;
                            case 0x10: Login(w); break;
                            case 0x01: Batch(db, w, Encoding.Unicode.GetString(data[BitConverter.ToInt32(data)..])); break;
                            case 0x03: Rpc(db, w, data); break;
                            case 0x0E: Transaction(db, w, data); break;
                            default: throw new NotSupportedException("TDS message type 0x" + type.ToString("x2") + " is not supported.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // What was written before the failure may end mid-token, so only the error goes back.
                        w.BaseStream.SetLength(0);
                        // Every failure, whether bad SQL, an unknown procedure or an unsupported
                        // request, comes back as one error carrying the exception's message, so
                        // the client sees a SqlException; SQL Server's own error numbers and texts
                        // are not reproduced.
                        Error(w, ex.Message);
                    }
                    Send(stream, ((MemoryStream)w.BaseStream).ToArray());
                }
            }
            catch (IOException)
            {
                // The client closed the connection; closing db rolls back what it left open.
            }
        }
    }

    static (byte, byte[]) ReadMessage(Stream stream)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        do
        {
            stream.ReadExactly(header);
            var packet = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(packet);
            message.Write(packet);
        } while ((header[1] & 0x01) == 0);
        return (header[0], message.ToArray());
    }

    static void Send(Stream stream, byte[] reply)
    {
        const int most = 8000 - 8;
        for (int at = 0, id = 1; ; at += most, id++)
        {
            int length = Math.Min(most, reply.Length - at);
            bool last = at + length == reply.Length;
            stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)id, 0 });
            stream.Write(reply, at, length);
            if (last)
                return;
        }
    }

    static void Prelogin(BinaryWriter w)
    {
        // Options VERSION, ENCRYPTION (0x02: not supported), INSTOPT, THREADID (empty), MARS (off).
        w.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF });
        w.Write(new byte[] { 16, 0, 0x10, 0, 0, 0, 0x02, 0, 0 });
    }

    static void Login(BinaryWriter w)
    {
        const string program = "SQL Server stand-in";
        w.Write((byte)0xAD);
        w.Write((ushort)(10 + 2 * program.Length));
        w.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
        BVarChar(w, program);
        w.Write(new byte[] { 16, 0, 0x10, 0 });
        // ENVCHANGE 7: the SQL collation, which the client needs for every NVarChar parameter.
        w.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
        w.Write(NVarCharType, 3, 5);
        w.Write((byte)0);
        Done(w, 0xFD, 0, 0, 0);
    }

    static void Batch(SqliteConnection db, BinaryWriter w, string sql)
    {
        var create = CreateProcedure.Match(sql);
        if (create.Success)
        {
            // Only the body is kept and the declared parameters are dropped, so a call may pass
            // undeclared parameters or leave declared ones out, unlike SQL Server, which rejects
            // undeclared parameters and missing ones that have no default.
            Run(db, "INSERT OR REPLACE INTO __procedures (name, body) VALUES ($name, $body)", ("$name", create.Groups[1].Value), ("$body", create.Groups[3].Value));
            Done(w, 0xFD, 0, 0, 0);
            return;
        }
        int changed = Execute(new SqliteCommand(sql, db), w, 0xFD, new Dictionary<string, object>());
        Done(w, 0xFD, (ushort)(changed < 0 ? 0 : 0x10), 0, changed);
    }

    static void Rpc(SqliteConnection db, BinaryWriter w, byte[] data)
    {
        var r = new BinaryReader(new MemoryStream(data));
        r.BaseStream.Position = r.ReadInt32();
        string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadUInt16() * 2));
        r.ReadUInt16();
        var cmd = new SqliteCommand(null, db);
        var outputs = new List<(int ordinal, string name, byte[] typeInfo)>();
        for (int ordinal = 0; r.BaseStream.Position < data.Length; ordinal++)
        {
            string parameter = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            byte status = r.ReadByte();
            int at = (int)r.BaseStream.Position;
            byte type = r.ReadByte();
            r.ReadBytes(type == 0xE7 ? 7 : type == 0x28 ? 0 : 1);
            byte[] typeInfo = data[at..(int)r.BaseStream.Position];
            int length = type == 0xE7 ? r.ReadUInt16() : r.ReadByte();
            byte[] bytes = r.ReadBytes(length == 0xFFFF ? 0 : length);
            object value = length == 0xFFFF || (length == 0 && type != 0xE7) ? DBNull.Value : type switch
            {
                0xE7 => Encoding.Unicode.GetString(bytes),
                0x26 => BitConverter.ToInt32(bytes),
                0x28 => DateTime.MinValue.AddDays(bytes[0] | bytes[1] << 8 | bytes[2] << 16).ToString("yyyy-MM-dd"),
                0x6F => new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(bytes)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(bytes, 4) / 0.3)).ToString("yyyy-MM-dd HH:mm:ss.fff"),
                _ => throw new NotSupportedException("Parameter type 0x" + type.ToString("x2") + " is not supported."),
            };
            cmd.Parameters.AddWithValue(parameter, value);
            if ((status & 0x01) != 0)
                outputs.Add((ordinal, parameter, typeInfo));
        }
        cmd.CommandText = Run(db, "SELECT body FROM __procedures WHERE name = $name", ("$name", name)) as string
            ?? throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
        var lastRow = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        int changed = Execute(cmd, w, 0xFF, lastRow);
        foreach (var output in outputs)
        {
            // RETURNVALUE: the output gets column <name without @> of the last row the body returned.
            w.Write((byte)0xAC);
            w.Write((ushort)output.ordinal);
            BVarChar(w, output.name);
            w.Write(new byte[] { 0x01, 0, 0, 0, 0, 0x01, 0 });
            object value = lastRow.GetValueOrDefault(output.name.Substring(1), DBNull.Value);
            if (output.typeInfo[0] == 0x26)
            {
                w.Write(output.typeInfo);
                IntN(w, output.typeInfo[1], value);
            }
            else
            {
                w.Write(output.typeInfo[0] == 0xE7 ? output.typeInfo : NVarCharType);
                NVarChar(w, value);
            }
        }
        Done(w, 0xFE, (ushort)(changed < 0 ? 0 : 0x10), 0xE0, changed);
    }

    void Transaction(SqliteConnection db, BinaryWriter w, byte[] data)
    {
        ushort request = BitConverter.ToUInt16(data, BitConverter.ToInt32(data));
        var (sql, change) = request switch
        {
            5 => ("BEGIN", 8),
            7 => ("COMMIT", 9),
            8 => ("ROLLBACK", 10),
            _ => throw new NotSupportedException("Transaction request " + request + " is not supported."),
        };
        Run(db, sql);
        // ENVCHANGE: a begin hands out a new descriptor; commit and rollback end the one in use.
        w.Write(new byte[] { 0xE3, 11, 0, (byte)change });
        if (request == 5)
        {
            w.Write((byte)8);
            w.Write(Interlocked.Increment(ref lastDescriptor));
            w.Write((byte)0);
        }
        else
        {
            w.Write((byte)0);
            w.Write((byte)8);
            w.Write(data, 10, 8);
        }
        Done(w, 0xFD, 0, 0, 0);
    }

    /// <summary>
    /// Runs the SQL and writes each result set (integer columns as INTN(8), all else as NVARCHAR),
    /// keeping the last row read; returns the number of rows changed, -1 when none was.
    /// </summary>
    static int Execute(SqliteCommand cmd, BinaryWriter w, byte done, Dictionary<string, object> lastRow)
    {
        using var reader = cmd.ExecuteReader();
        do
        {
            if (reader.FieldCount == 0)
                continue;
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            var isInt = new bool[reader.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // Column types are guessed from the values: a column is sent as an integer only
                // when every value read is an integer or null, so an empty result or an all-null
                // column is typed integer, whereas SQL Server types columns from the schema.
                isInt[i] = rows.TrueForAll(row => row[i] is long || row[i] is DBNull);
                w.Write(new byte[] { 0, 0, 0, 0, 0x01, 0 });
                w.Write(isInt[i] ? new byte[] { 0x26, 8 } : NVarCharType);
                BVarChar(w, reader.GetName(i));
            }
            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    if (isInt[i])
                        IntN(w, 8, row[i]);
                    else
                        NVarChar(w, row[i]);
                    lastRow[reader.GetName(i)] = row[i];
                }
            }
            Done(w, done, 0x11, 0xC1, rows.Count);
        } while (reader.NextResult());
        return reader.RecordsAffected;
    }

    static object Run(SqliteConnection db, string sql, params (string name, object value)[] parameters)
    {
        using var cmd = new SqliteCommand(sql, db);
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue(name, value);
        return cmd.ExecuteScalar();
    }

    static void Error(BinaryWriter w, string message)
    {
        w.Write((byte)0xAA);
        w.Write((ushort)(14 + 2 * message.Length));
        w.Write(50000);
        w.Write(new byte[] { 1, 16 });
        w.Write((ushort)message.Length);
        w.Write(Encoding.Unicode.GetBytes(message));
        w.Write(new byte[] { 0, 0, 0, 0, 0, 0 });
        Done(w, 0xFD, 0x02, 0, 0);
    }

    static void Done(BinaryWriter w, byte token, ushort status, ushort command, long count)
    {
        w.Write(token);
        w.Write(status);
        w.Write(command);
        w.Write(count);
    }

    static void BVarChar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }

    static void IntN(BinaryWriter w, byte size, object value)
    {
        if (value is DBNull)
        {
            w.Write((byte)0);
            return;
        }
        w.Write(size);
        w.Write(BitConverter.GetBytes(Convert.ToInt64(value, CultureInfo.InvariantCulture)), 0, size);
    }

    static void NVarChar(BinaryWriter w, object value)
    {
        if (value is DBNull)
        {
            w.Write((ushort)0xFFFF);
            return;
        }
        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
        w.Write((ushort)text.Length);
        w.Write(text);
    }
}
