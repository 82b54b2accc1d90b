// A stand-in for SQL Server, since none can be had on these machines. It listens on 127.0.0.1 and
// speaks the part of the TDS protocol that the program's SqlClient uses (PRELOGIN without TLS,
// LOGIN7, and RPC calls of sp_executesql), and runs each statement with its parameters on a SQLite
// database file. A new file gets the tables of dbBackupMonitor.sql.
// Usage: SqlServer <database file> [port, 1433 by default]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public static class TdsServer
    {
        // SQL collation Latin1_General_CI_AS: LCID 0x0409, flags, sort id.
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        public static void Main(string[] args)
        {
            TcpListener listener = Start(args[0], args.Length > 1 ? int.Parse(args[1]) : 1433);
            Console.WriteLine("Listening on " + listener.LocalEndpoint);
            Thread.Sleep(Timeout.Infinite);
        }

        public static TcpListener Start(string database, int port)
        {
            string connectionString = new SqliteConnectionStringBuilder { DataSource = database }.ToString();
            if (!File.Exists(database))
            {
                using (SqliteConnection connection = new SqliteConnection(connectionString))
                {
                    connection.Open();
                    SqliteCommand command = connection.CreateCommand();
                    command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "dbBackupMonitor.sql"));
                    command.ExecuteNonQuery();
                }
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client, connectionString));
                }
            });
            return listener;
        }

        private static void Serve(TcpClient client, string connectionString)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    for (byte[] message = ReadMessage(stream, out byte type); message != null; message = ReadMessage(stream, out type))
                    {
                        if (type == 0x12)
                        {
                            Send(stream, PreLogin());
                        }
                        else if (type == 0x10)
                        {
                            Send(stream, LoginAck());
                        }
                        else if (type == 0x03)
                        {
                            Send(stream, Rpc(message, connectionString));
                        }
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        // Reads the packets of one message up to the one that carries the end-of-message bit;
        // null when the client has closed the connection.
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                if (stream.ReadAtLeast(header, 8, false) < 8)
                {
                    type = 0;
                    return null;
                }
                byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(payload);
                message.Write(payload);
            }
            while ((header[1] & 0x01) == 0);
            type = header[0];
            return message.ToArray();
        }

        private static void Send(Stream stream, byte[] payload)
        {
            int length = payload.Length + 8;
            stream.Write(new byte[] { 0x04, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 });
            stream.Write(payload);
        }

        // VERSION, ENCRYPTION = not supported (so no TLS), INSTOPT and MARS, each as offset and
        // length (big-endian) into the data behind the 0xFF terminator.
        private static byte[] PreLogin()
        {
            return new byte[]
            {
                0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF,
                16, 0, 0, 0, 0, 0, 0x02, 0, 0
            };
        }

        private static byte[] LoginAck()
        {
            MemoryStream buffer = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(buffer);
            byte[] name = Encoding.Unicode.GetBytes("SqlServer stand-in");
            writer.Write((byte)0xAD);
            writer.Write((ushort)(1 + 4 + 1 + name.Length + 4));
            writer.Write((byte)1);
            writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            writer.Write((byte)(name.Length / 2));
            writer.Write(name);
            writer.Write(new byte[] { 16, 0, 0, 0 });
            // ENVCHANGE: the SQL collation, which the client needs to send NVARCHAR parameters.
            writer.Write((byte)0xE3);
            writer.Write((ushort)8);
            writer.Write((byte)7);
            writer.Write((byte)5);
            writer.Write(Collation);
            writer.Write((byte)0);
            WriteDone(writer, 0xFD, 0, 0);
            return buffer.ToArray();
        }

        // An RPC call of sp_executesql: @stmt, @params (the declarations, not needed by SQLite), then
        // the values in the order the client declared them.
        private static byte[] Rpc(byte[] message, string connectionString)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(message));
            reader.ReadBytes(reader.ReadInt32() - 4);
            // 0xFFFF, the procedure id of sp_executesql, and the option flags.
            reader.ReadBytes(6);
            List<KeyValuePair<string, object>> values = new List<KeyValuePair<string, object>>();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                string name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                reader.ReadByte();
                values.Add(new KeyValuePair<string, object>(name, ReadValue(reader)));
            }
            MemoryStream buffer = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(buffer);
            using (SqliteConnection connection = new SqliteConnection(connectionString))
            {
                try
                {
                    connection.Open();
                    SqliteCommand command = connection.CreateCommand();
                    command.CommandText = (string)values[0].Value;
                    for (int i = 2; i < values.Count; i++)
                    {
                        command.Parameters.AddWithValue(values[i].Key, values[i].Value);
                    }
                    int count = command.ExecuteNonQuery();
                    WriteDone(writer, 0xFF, 0x10, count);
                    writer.Write((byte)0x79);
                    writer.Write(0);
                    WriteDone(writer, 0xFE, 0, 0);
                }
                catch (SqliteException e)
                {
                    byte[] text = Encoding.Unicode.GetBytes(e.Message);
                    writer.Write((byte)0xAA);
                    writer.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + 1 + 4));
                    writer.Write(50000);
                    writer.Write((byte)1);
                    writer.Write((byte)16);
                    writer.Write((ushort)(text.Length / 2));
                    writer.Write(text);
                    writer.Write((byte)0);
                    writer.Write((byte)0);
                    writer.Write(1);
                    WriteDone(writer, 0xFE, 0x02, 0);
                }
            }
            return buffer.ToArray();
        }

        // INTN for int, else NVARCHAR: short values with a 2-byte length (0xFFFF for NULL), long
        // ones (max length 0xFFFF) as PLP chunks.
        private static object ReadValue(BinaryReader reader)
        {
            if (reader.ReadByte() == 0x26)
            {
                reader.ReadByte();
                return reader.ReadByte() == 0 ? DBNull.Value : reader.ReadInt32();
            }
            ushort maxLength = reader.ReadUInt16();
            reader.ReadBytes(5);
            if (maxLength != 0xFFFF)
            {
                ushort length = reader.ReadUInt16();
                return length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(reader.ReadBytes(length));
            }
            if (reader.ReadUInt64() == ulong.MaxValue)
            {
                return DBNull.Value;
            }
            MemoryStream text = new MemoryStream();
            for (int chunk = reader.ReadInt32(); chunk != 0; chunk = reader.ReadInt32())
            {
                text.Write(reader.ReadBytes(chunk));
            }
            return Encoding.Unicode.GetString(text.ToArray());
        }

        private static void WriteDone(BinaryWriter writer, byte token, ushort status, long count)
        {
            writer.Write(token);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(count);
        }
    }
}
