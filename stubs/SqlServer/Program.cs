// Stand-in for SQL Server, the database server that JobManagerApp.updateCoreDB talks to; SQL Server
// cannot be had here. It listens on 127.0.0.1:1433 and speaks just the TDS that Mono's SqlClient
// sends: PRELOGIN (encryption not supported), LOGIN7 (its sign-in token is not checked), RPC
// (sp_executesql with NVARCHAR parameters) and SQL batches. Each statement runs in SQLite: one file
// per database named at login (<data>/<database>.db) and each schema an attached file
// (<data>/<database>.<schema>.db, made by CREATE SCHEMA). A new database first runs the seed script.
// Usage: SqlServerStandIn <dataFolder> <seed.sql>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

static class Program
{
    const byte PreLogin = 0x12, Login7 = 0x10, Rpc = 0x03, SqlBatch = 0x01, TabularResult = 0x04;
    const ushort SpExecuteSql = 10;

    static string dataFolder;
    static string seed;

    static void Main(string[] args)
    {
        dataFolder = Path.GetFullPath(args[0]);
        seed = File.ReadAllText(args[1]);
        Directory.CreateDirectory(dataFolder);
        TcpListener listener = new TcpListener(IPAddress.Loopback, 1433);
        listener.Start();
        Console.WriteLine("listening on 127.0.0.1:1433, data in " + dataFolder);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            Task.Run(() => Serve(client));
        }
    }

    static void Serve(TcpClient client)
    {
        SqliteConnection database = null;
        string name = null;
        try
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                byte type;
                byte[] message;
                while (ReadMessage(stream, out type, out message))
                {
                    if (type == PreLogin)
                    {
                        // VERSION (6 bytes at 11) and ENCRYPTION (1 byte at 17): NOT_SUP.
                        Send(stream, new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02 });
                    }
                    else if (type == Login7)
                    {
                        name = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), 2 * BitConverter.ToUInt16(message, 70));
                        name = name.Length == 0 ? "master" : name;
                        database = Open(name);
                        Send(stream, LoginReply());
                    }
                    else if (type == Rpc || type == SqlBatch)
                    {
                        Send(stream, Run(database, name, type, message));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
        }
        finally
        {
            database?.Dispose();
        }
    }

    static SqliteConnection Open(string name)
    {
        string file = Path.Combine(dataFolder, name + ".db");
        bool isNew = !File.Exists(file);
        SqliteConnection database = new SqliteConnection("Data Source=" + file + ";Pooling=False");
        database.Open();
        foreach (string schemaFile in Directory.GetFiles(dataFolder, name + ".*.db"))
        {
            string schema = Path.GetFileNameWithoutExtension(schemaFile).Substring(name.Length + 1);
            Execute(database, string.Format("ATTACH DATABASE '{0}' AS [{1}]", schemaFile, schema));
        }
        if (isNew)
        {
            Execute(database, Translate(seed, name));
        }
        return database;
    }

    /// <summary>
    /// CREATE SCHEMA becomes an attached file; the rest is left to SQLite.
    /// </summary>
    static string Translate(string sql, string databaseName)
    {
        return Regex.Replace(sql, @"\bCREATE\s+SCHEMA\s+\[?(\w+)\]?", match => string.Format("ATTACH DATABASE '{0}' AS [{1}]",
            Path.Combine(dataFolder, databaseName + "." + match.Groups[1].Value + ".db"), match.Groups[1].Value), RegexOptions.IgnoreCase);
    }

    static int Execute(SqliteConnection database, string sql, params SqliteParameter[] parameters)
    {
        using (SqliteCommand command = new SqliteCommand(sql, database))
        {
            command.Parameters.AddRange(parameters);
            return command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Runs an RPC or SQL batch and answers DONEPROC or DONE with its row count, or an ERROR token.
    /// </summary>
    static byte[] Run(SqliteConnection database, string name, byte type, byte[] message)
    {
        byte doneToken = type == Rpc ? (byte)0xFE : (byte)0xFD;
        try
        {
            // ALL_HEADERS comes first; its first DWORD is its own length.
            int offset = BitConverter.ToInt32(message, 0);
            string sql;
            SqliteParameter[] parameters = new SqliteParameter[0];
            if (type == SqlBatch)
            {
                sql = Encoding.Unicode.GetString(message, offset, message.Length - offset);
            }
            else
            {
                if (BitConverter.ToUInt16(message, offset) != 0xFFFF || BitConverter.ToUInt16(message, offset + 2) != SpExecuteSql)
                {
                    throw new NotSupportedException("Only sp_executesql is supported.");
                }
                offset += 6; // ProcID and OptionFlags
                sql = ReadParameter(message, ref offset).Value;
                ReadParameter(message, ref offset); // the parameter declarations
                List<SqliteParameter> named = new List<SqliteParameter>();
                while (offset < message.Length)
                {
                    KeyValuePair<string, string> parameter = ReadParameter(message, ref offset);
                    named.Add(new SqliteParameter(parameter.Key, (object)parameter.Value ?? DBNull.Value));
                }
                parameters = named.ToArray();
            }
            int count = Execute(database, Translate(sql, name), parameters);
            return Done(doneToken, 0x10, Math.Max(count, 0));
        }
        catch (Exception ex)
        {
            return Concat(Error(ex.Message), Done(doneToken, 0x02, 0));
        }
    }

    /// <summary>
    /// One RPC parameter: B_VARCHAR name, status flags, then an NVARCHAR type and value.
    /// </summary>
    static KeyValuePair<string, string> ReadParameter(byte[] message, ref int offset)
    {
        string parameterName = Encoding.Unicode.GetString(message, offset + 1, 2 * message[offset]);
        offset += 1 + 2 * message[offset] + 1;
        if (message[offset] != 0xE7)
        {
            throw new NotSupportedException(string.Format("Parameter type 0x{0:X2} is not supported.", message[offset]));
        }
        offset += 1 + 2 + 5; // type, maximum length, collation
        ushort length = BitConverter.ToUInt16(message, offset);
        offset += 2;
        if (length == 0xFFFF)
        {
            return new KeyValuePair<string, string>(parameterName, null);
        }
        string value = Encoding.Unicode.GetString(message, offset, length);
        offset += length;
        return new KeyValuePair<string, string>(parameterName, value);
    }

    /// <summary>
    /// ENVCHANGE collation, LOGINACK (TDS 7.4) and DONE.
    /// </summary>
    static byte[] LoginReply()
    {
        byte[] program = Encoding.Unicode.GetBytes("SqlServerStandIn");
        using (MemoryStream reply = new MemoryStream())
        {
            reply.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
            reply.WriteByte(0xAD);
            reply.Write(BitConverter.GetBytes((ushort)(1 + 4 + 1 + program.Length + 4)));
            reply.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04, (byte)(program.Length / 2) });
            reply.Write(program);
            reply.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            reply.Write(Done(0xFD, 0, 0));
            return reply.ToArray();
        }
    }

    static byte[] Done(byte token, ushort status, long count)
    {
        return Concat(new byte[] { token }, BitConverter.GetBytes(status), BitConverter.GetBytes((ushort)0), BitConverter.GetBytes(count));
    }

    static byte[] Error(string text)
    {
        byte[] message = Encoding.Unicode.GetBytes(text);
        byte[] body = Concat(BitConverter.GetBytes(50000), new byte[] { 1, 16 }, BitConverter.GetBytes((ushort)text.Length), message,
            new byte[] { 0, 0 }, BitConverter.GetBytes(1));
        return Concat(new byte[] { 0xAA }, BitConverter.GetBytes((ushort)body.Length), body);
    }

    static byte[] Concat(params byte[][] parts)
    {
        using (MemoryStream all = new MemoryStream())
        {
            foreach (byte[] part in parts)
            {
                all.Write(part);
            }
            return all.ToArray();
        }
    }

    /// <summary>
    /// Reads the packets of one message up to the one marked end of message.
    /// </summary>
    static bool ReadMessage(NetworkStream stream, out byte type, out byte[] message)
    {
        type = 0;
        message = null;
        using (MemoryStream body = new MemoryStream())
        {
            byte[] header = new byte[8];
            do
            {
                if (stream.ReadAtLeast(header, 8, false) < 8)
                {
                    return false;
                }
                type = header[0];
                byte[] packet = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(packet);
                body.Write(packet);
            }
            while ((header[1] & 0x01) == 0);
            message = body.ToArray();
            return true;
        }
    }

    static void Send(NetworkStream stream, byte[] message)
    {
        int length = message.Length + 8;
        stream.Write(Concat(new byte[] { TabularResult, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 }, message));
    }
}
