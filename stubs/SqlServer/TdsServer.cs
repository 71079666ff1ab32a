// Stand-in for Microsoft SQL Server, which can't run on these machines. It speaks enough of the
// TDS protocol (MS-TDS) on 127.0.0.1 for Microsoft.Data.SqlClient to connect to it as to a real
// server (no encryption, any login), and hands the SQL on to an in-memory SQLite database
// (Database.cs). Used by the tests in-process and by the example through Program.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public class TdsServer : IDisposable
    {
        private const int PacketSize = 8000;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime DayZero = new DateTime(1, 1, 1);
        private readonly TcpListener listener;
        public readonly Database Database = new Database();

        /// <summary>
        /// Runs the SQL files in order, then serves on the port (0 takes a free one).
        /// </summary>
        public TdsServer(int port, params string[] sqlFiles)
        {
            foreach (var file in sqlFiles)
            {
                Database.Execute(File.ReadAllText(file), new Dictionary<string, object>());
            }
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public string ConnectionString
        {
            get { return "Server=127.0.0.1," + Port + ";User ID=app;Password=app;Encrypt=False"; }
        }

        public void Dispose()
        {
            listener.Stop();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        var output = new MemoryStream();
                        var w = new BinaryWriter(output);
                        switch (type)
                        {
                            case 0x12:
                                // PRELOGIN: only the ENCRYPTION option, set to ENCRYPT_NOT_SUP.
                                w.Write(new byte[] { 0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02 });
                                break;
                            case 0x10:
                                Login(w);
                                break;
                            case 0x01:
                                var headers = BitConverter.ToInt32(message, 0);
                                Respond(w, Encoding.Unicode.GetString(message, headers, message.Length - headers), new Dictionary<string, object>(), false);
                                break;
                            case 0x03:
                                Rpc(w, message);
                                break;
                            default:
                                // Any other message type, transaction manager requests (0x0E)
                                // included, gets only a DONE with status 0x20 and runs nothing, so
                                // no transaction is begun as SQL Server would begin one.
                                Done(w, 0xFD, 0x20, 0, 0);
                                break;
                        }
                        Send(stream, output.ToArray());
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!ReadExactly(stream, header))
                    return null;
                type = header[0];
                var payload = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadExactly(stream, payload))
                    return null;
                message.Write(payload, 0, payload.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool ReadExactly(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                    return false;
                read += n;
            }
            return true;
        }

        private static void Send(Stream stream, byte[] data)
        {
            byte packetId = 1;
            int offset = 0;
            do
            {
                int length = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + length == data.Length;
                var packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = packetId++;
                Array.Copy(data, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            while (offset < data.Length);
        }

        private static void Login(BinaryWriter w)
        {
            // ENVCHANGE: SQL collation, then packet size.
            w.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
            w.Write(Collation);
            w.Write((byte)0);
            // The packet size is reported as 8000 whatever the login asked for, whereas SQL Server
            // takes the size the client requests within its limits.
            var size = PacketSize.ToString();
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + size.Length * 2));
            w.Write((byte)4);
            WriteBVarChar(w, size);
            w.Write((byte)0);
            // LOGINACK: SQL interface, TDS 7.4, program name and version.
            var name = "SqlServerStandIn";
            w.Write((byte)0xAD);
            w.Write((ushort)(10 + name.Length * 2));
            w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            WriteBVarChar(w, name);
            w.Write(new byte[] { 16, 0, 0, 0 });
            Done(w, 0xFD, 0, 0, 0);
        }

        private static void WriteBVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void Done(BinaryWriter w, byte token, ushort status, ushort command, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(count);
        }

        /// <summary>
        /// An RPC to sp_executesql: the statement, the parameter declarations, then the parameters.
        /// </summary>
        private void Rpc(BinaryWriter w, byte[] message)
        {
            var r = new BinaryReader(new MemoryStream(message));
            r.ReadBytes(r.ReadInt32() - 4);
            // The procedure name, or its id when the length is 0xFFFF, is skipped, and the first
            // parameter is always taken as the SQL text, so a call to any stored procedure other
            // than sp_executesql does not do what it does on SQL Server.
            var nameLength = r.ReadUInt16();
            r.ReadBytes(nameLength == 0xFFFF ? 2 : nameLength * 2);
            r.ReadUInt16();
            string sql = null;
            var parameters = new Dictionary<string, object>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                var name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)).ToLowerInvariant();
                r.ReadByte();
                var value = ReadValue(r);
                if (sql == null)
                    sql = (string)value;
                else if (name.Length > 0)
                    parameters[name.StartsWith("@") ? name : "@" + name] = value;
            }
            Respond(w, sql, parameters, true);
        }

        private static object ReadValue(BinaryReader r)
        {
            var type = r.ReadByte();
            switch (type)
            {
                case 0x26:
                case 0x68:
                case 0x6D:
                case 0x6F:
                    r.ReadByte();
                    var bytes = r.ReadBytes(r.ReadByte());
                    if (bytes.Length == 0)
                        return null;
                    if (type == 0x68)
                        return bytes[0] != 0;
                    if (type == 0x6D)
                        return bytes.Length == 4 ? BitConverter.ToSingle(bytes, 0) : BitConverter.ToDouble(bytes, 0);
                    if (type == 0x6F)
                        return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(bytes, 0)).AddTicks((long)Math.Round(BitConverter.ToUInt32(bytes, 4) * 100000.0 / 3));
                    return bytes.Length == 1 ? bytes[0] : bytes.Length == 2 ? BitConverter.ToInt16(bytes, 0) : bytes.Length == 4 ? BitConverter.ToInt32(bytes, 0) : BitConverter.ToInt64(bytes, 0);
                case 0x2A:
                case 0x2B:
                    var scale = r.ReadByte();
                    var data = r.ReadBytes(r.ReadByte());
                    if (data.Length == 0)
                        return null;
                    int timeLength = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
                    long time = 0;
                    for (int i = timeLength - 1; i >= 0; i--)
                        time = time << 8 | data[i];
                    var value = DayZero.AddDays(data[timeLength] | data[timeLength + 1] << 8 | data[timeLength + 2] << 16).AddTicks(time * (long)Math.Pow(10, 7 - scale));
                    if (type == 0x2A)
                        return value;
                    var offset = TimeSpan.FromMinutes(BitConverter.ToInt16(data, timeLength + 3));
                    return new DateTimeOffset(value.Add(offset), offset);
                case 0xE7:
                case 0xA5:
                    var maxLength = r.ReadUInt16();
                    if (type == 0xE7)
                        r.ReadBytes(5);
                    byte[] content;
                    if (maxLength == 0xFFFF)
                    {
                        if (r.ReadUInt64() == ulong.MaxValue)
                            return null;
                        var plp = new MemoryStream();
                        for (var chunk = r.ReadUInt32(); chunk > 0; chunk = r.ReadUInt32())
                            plp.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
                        content = plp.ToArray();
                    }
                    else
                    {
                        var length = r.ReadUInt16();
                        if (length == 0xFFFF)
                            return null;
                        content = r.ReadBytes(length);
                    }
                    return type == 0xE7 ? (object)Encoding.Unicode.GetString(content) : content;
                case 0x63:
                    r.ReadBytes(9);
                    var textLength = r.ReadInt32();
                    return textLength < 0 ? null : Encoding.Unicode.GetString(r.ReadBytes(textLength));
                default:
                    // Parameter types not listed above, such as decimal, uniqueidentifier, date
                    // and time, throw here, while SQL Server accepts them.
                    throw new NotSupportedException("Parameter type 0x" + type.ToString("X2"));
            }
        }

        private void Respond(BinaryWriter w, string sql, Dictionary<string, object> parameters, bool rpc)
        {
            byte done = rpc ? (byte)0xFF : (byte)0xFD;
            try
            {
                var results = Database.Execute(sql, parameters);
                for (int i = 0; i < results.Count; i++)
                {
                    var result = results[i];
                    if (result.IsQuery)
                        WriteRows(w, result);
                    ushort status = (ushort)((result.Count >= 0 ? 0x10 : 0) | (rpc || i < results.Count - 1 ? 0x01 : 0));
                    Done(w, done, status, (ushort)(result.IsQuery ? 0xC1 : 0xC3), Math.Max(result.Count, 0));
                }
                if (rpc)
                {
                    w.Write((byte)0x79);
                    w.Write(0);
                    Done(w, 0xFE, 0, 0, 0);
                }
                else if (results.Count == 0)
                    Done(w, 0xFD, 0, 0, 0);
            }
            catch (Exception e)
            {
                // Every failure is sent as error 50000, state 1, severity 16 with the exception's
                // message, not with the number and severity of the real SQL Server error. When one
                // statement of a batch fails, the results of the statements before it are not
                // sent.
                var text = e.Message;
                w.Write((byte)0xAA);
                w.Write((ushort)(14 + text.Length * 2));
                w.Write(50000);
                w.Write((byte)1);
                w.Write((byte)16);
                w.Write((ushort)text.Length);
                w.Write(Encoding.Unicode.GetBytes(text));
                w.Write((byte)0);
                w.Write((byte)0);
                w.Write(1);
                Done(w, rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0, 0);
            }
        }

        private static void WriteRows(BinaryWriter w, Result result)
        {
            w.Write((byte)0x81);
            w.Write((ushort)result.Names.Count);
            for (int i = 0; i < result.Names.Count; i++)
            {
                w.Write(0);
                // Every column is flagged nullable, including NOT NULL ones, which SQL Server
                // marks as not nullable.
                w.Write((ushort)0x01);
                switch (result.Kinds[i])
                {
                    case Kind.Int:
                        w.Write(new byte[] { 0x26, 4 });
                        break;
                    case Kind.Bit:
                        w.Write(new byte[] { 0x68, 1 });
                        break;
                    case Kind.Float:
                        w.Write(new byte[] { 0x6D, 8 });
                        break;
                    case Kind.DateTime:
                        // DateTime results go out as datetime2 with scale 7, even from columns
                        // declared datetime or date, which SQL Server describes with their own
                        // types.
                        w.Write(new byte[] { 0x2A, 7 });
                        break;
                    case Kind.DateTimeOffset:
                        w.Write(new byte[] { 0x2B, 7 });
                        break;
                    case Kind.NVarChar:
                        // Text always goes out as nvarchar(max), and binary as varbinary(max),
                        // without the declared length that SQL Server sends.
                        w.Write(new byte[] { 0xE7, 0xFF, 0xFF });
                        w.Write(Collation);
                        break;
                    default:
                        w.Write(new byte[] { 0xA5, 0xFF, 0xFF });
                        break;
                }
                WriteBVarChar(w, result.Names[i]);
            }
            foreach (var row in result.Rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    WriteValue(w, result.Kinds[i], row[i]);
                }
            }
        }

        private static void WriteValue(BinaryWriter w, Kind kind, object value)
        {
            if (kind == Kind.NVarChar || kind == Kind.VarBinary)
            {
                if (value == null)
                {
                    w.Write(ulong.MaxValue);
                    return;
                }
                var bytes = value as byte[] ?? Encoding.Unicode.GetBytes((string)value);
                w.Write((ulong)bytes.Length);
                if (bytes.Length > 0)
                {
                    w.Write(bytes.Length);
                    w.Write(bytes);
                }
                w.Write(0);
                return;
            }
            if (value == null)
            {
                w.Write((byte)0);
                return;
            }
            switch (kind)
            {
                case Kind.Int:
                    w.Write((byte)4);
                    w.Write((int)value);
                    break;
                case Kind.Bit:
                    w.Write((byte)1);
                    w.Write((bool)value);
                    break;
                case Kind.Float:
                    w.Write((byte)8);
                    w.Write((double)value);
                    break;
                default:
                    var offset = value is DateTimeOffset ? (DateTimeOffset)value : new DateTimeOffset((DateTime)value, TimeSpan.Zero);
                    var time = offset.UtcDateTime.TimeOfDay.Ticks;
                    var days = (offset.UtcDateTime.Date - DayZero).Days;
                    w.Write((byte)(kind == Kind.DateTime ? 8 : 10));
                    w.Write(new byte[] { (byte)time, (byte)(time >> 8), (byte)(time >> 16), (byte)(time >> 24), (byte)(time >> 32), (byte)days, (byte)(days >> 8), (byte)(days >> 16) });
                    if (kind == Kind.DateTimeOffset)
                        w.Write((short)offset.Offset.TotalMinutes);
                    break;
            }
        }
    }
}
