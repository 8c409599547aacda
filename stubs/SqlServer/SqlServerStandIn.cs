// A stand-in for SQL Server holding the BizTalk tracking database (BizTalkDTADb), for machines
// without SQL Server. It speaks just enough TDS for System.Data.SqlClient to log in and run the one
// stored procedure Bridevio_GetServiceFlows, which it computes from a JSON data file on every call.
// It is not a database server: no other request is answered.
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BizTalkFlow.Model;

namespace Stubs.SqlServer
{
    /// <summary>
    /// The data file: the components, and the tracked hops between them.
    /// </summary>
    public class FlowData
    {
        public List<Artefact> Artefacts { get; set; } = new List<Artefact>();
        public List<ArtefactLinkInstance> LinkInstances { get; set; } = new List<ArtefactLinkInstance>();
    }

    public class SqlServerStandIn
    {
        public const int DefaultPort = 1433;

        // Latin1_General, case-insensitive: sent at login and with every nvarchar column.
        private static readonly byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        /// <summary>
        /// Arguments: the data file, then the port (1433 when left out).
        /// </summary>
        public static void Main(string[] args)
        {
            var port = args.Length > 1 ? int.Parse(args[1]) : DefaultPort;
            Start(args[0], port);
            Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}, data from {args[0]}");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on 127.0.0.1 and serves every connection, each until its client closes it.
        /// </summary>
        public static void Start(string dataFile, int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client, dataFile));
                }
            });
        }

        private static void Serve(TcpClient client, string dataFile)
        {
            using (client)
            {
                var stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        var message = ReadMessage(stream, out var type);
                        var reply = new MemoryStream();
                        var writer = new BinaryWriter(reply);
                        switch (type)
                        {
                            case 0x12:
                                WritePreLogin(writer);
                                break;
                            case 0x10:
                                WriteLogin(writer);
                                break;
                            case 0x03:
                                WriteProcedure(writer, message, dataFile);
                                break;
                            default:
                                throw new InvalidDataException("Unsupported TDS message type " + type);
                        }
                        Send(stream, reply.ToArray());
                    }
                }
                catch (Exception e) when (!(e is IOException))
                {
                    // Closing the connection makes the client fail at once instead of waiting.
                    Console.Error.WriteLine(e);
                }
            }
        }

        /// <summary>
        /// Reads the packets of one message up to the one flagged end of message; a pooled
        /// connection's reset flag in the status is ignored.
        /// </summary>
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                var payload = new byte[(header[2] << 8 | header[3]) - header.Length];
                stream.ReadExactly(payload);
                message.Write(payload);
            }
            while ((header[1] & 0x01) == 0);
            type = header[0];
            return message.ToArray();
        }

        /// <summary>
        /// Sends a tabular result in packets of the 4096 bytes that every client accepts.
        /// </summary>
        private static void Send(Stream stream, byte[] data)
        {
            byte packetId = 0;
            var offset = 0;
            do
            {
                var size = Math.Min(4096 - 8, data.Length - offset);
                var last = offset + size == data.Length ? 1 : 0;
                stream.Write(new byte[] { 0x04, (byte)last, (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, ++packetId, 0 });
                stream.Write(data, offset, size);
                offset += size;
            }
            while (offset < data.Length);
        }

        /// <summary>
        /// VERSION 15.0.2000.0 and ENCRYPTION not supported, so the client goes on without TLS.
        /// </summary>
        private static void WritePreLogin(BinaryWriter writer)
        {
            writer.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02 });
        }

        /// <summary>
        /// Accepts any login: the collation ENVCHANGE, a LOGINACK for TDS 7.4, then DONE.
        /// </summary>
        private static void WriteLogin(BinaryWriter writer)
        {
            writer.Write((byte)0xE3);
            writer.Write((short)8);
            writer.Write((byte)7);
            writer.Write((byte)collation.Length);
            writer.Write(collation);
            writer.Write((byte)0);

            var name = "SQL Server stand-in";
            writer.Write((byte)0xAD);
            writer.Write((short)(1 + 4 + 1 + name.Length * 2 + 4));
            writer.Write((byte)1);
            writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteName(writer, name);
            writer.Write(new byte[] { 15, 0, 0x07, 0xD0 });

            WriteDone(writer, 0xFD, 0, 0);
        }

        /// <summary>
        /// Runs Bridevio_GetServiceFlows: the hops in the date range and of the service instance
        /// given, as links, then the artefacts and the hops themselves when asked for.
        /// </summary>
        private static void WriteProcedure(BinaryWriter writer, byte[] message, string dataFile)
        {
            var reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            reader.ReadBytes(reader.ReadInt32() - 4);
            var procedure = new string(reader.ReadChars(reader.ReadUInt16()));
            if (procedure != "Bridevio_GetServiceFlows")
                throw new InvalidDataException("Unknown procedure " + procedure);
            reader.ReadUInt16();

            // A parameter flagged as default (0x02) or null is no filter, as if left out.
            var parameters = new Dictionary<string, object>();
            while (reader.BaseStream.Position < message.Length)
            {
                var name = new string(reader.ReadChars(reader.ReadByte()));
                var status = reader.ReadByte();
                var value = ReadValue(reader);
                if ((status & 0x02) == 0 && value != null)
                    parameters[name] = value;
            }
            object Get(string name) => parameters.TryGetValue(name, out var value) ? value : null;

            var data = JsonSerializer.Deserialize<FlowData>(File.ReadAllText(dataFile));
            var hops = data.LinkInstances.Where(h => !(Get("@startDate") is DateTime start && h.FromTimestamp < start)
                                                  && !(Get("@endDate") is DateTime end && h.FromTimestamp > end)
                                                  && !(Get("@serviceInstanceId") is Guid id && h.FromServiceInstanceId != id && h.ToServiceInstanceId != id)).ToList();

            WriteResultSet(writer, hops.GroupBy(h => (h.FowTemplate, h.FromComponentId, h.ToComponentId)).Select(g => new ArtefactLink()
            {
                FowTemplate = g.Key.FowTemplate,
                FromComponentId = g.Key.FromComponentId,
                FromComponentName = g.First().FromComponentName,
                FromServiceName = g.First().FromServiceName,
                FromServiceType = g.First().FromServiceType,
                IsTwoWay = g.First().FromIs2Way,
                ToComponentId = g.Key.ToComponentId,
                ToComponentName = g.First().ToComponentName,
                ToServiceName = g.First().ToServiceName,
                ToServiceType = g.First().ToServiceType,
                ArtefactCount = g.Count()
            }));
            if (Get("@includeArtefacts") is true)
                WriteResultSet(writer, data.Artefacts.Where(a => hops.Any(h => h.FromComponentId == a.Id || h.ToComponentId == a.Id)));
            if (Get("@includeLinkInstances") is true)
                WriteResultSet(writer, hops);
            WriteDone(writer, 0xFE, 0, 0);
        }

        /// <summary>
        /// Reads a parameter's TYPE_INFO and value, for the types that Load sends; null when the
        /// value is null.
        /// </summary>
        private static object ReadValue(BinaryReader reader)
        {
            var type = reader.ReadByte();
            if (type == 0xE7)
            {
                // nvarchar, which the client sends for an unset parameter.
                reader.ReadBytes(2 + collation.Length);
                var length = reader.ReadUInt16();
                return length == 0xFFFF ? null : new string(reader.ReadChars(length / 2));
            }
            reader.ReadByte();
            var size = reader.ReadByte();
            if (size == 0)
                return null;
            switch (type)
            {
                case 0x24:
                    return new Guid(reader.ReadBytes(size));
                case 0x6F:
                    return new SqlDateTime(reader.ReadInt32(), reader.ReadInt32()).Value;
                case 0x68:
                    return reader.ReadByte() != 0;
                default:
                    throw new InvalidDataException("Unsupported parameter type " + type);
            }
        }

        /// <summary>
        /// One result set with a column per property of T, in declaration order: string as
        /// nvarchar, int as int, long as bigint, Guid as uniqueidentifier, DateTime as datetime.
        /// </summary>
        private static void WriteResultSet<T>(BinaryWriter writer, IEnumerable<T> rows)
        {
            var properties = typeof(T).GetProperties();
            writer.Write((byte)0x81);
            writer.Write((short)properties.Length);
            foreach (var property in properties)
            {
                writer.Write(0);
                writer.Write((short)0);
                var type = property.PropertyType;
                if (type == typeof(string))
                {
                    writer.Write((byte)0xE7);
                    writer.Write((short)8000);
                    writer.Write(collation);
                }
                else if (type == typeof(Guid))
                {
                    writer.Write((byte)0x24);
                    writer.Write((byte)16);
                }
                else
                {
                    writer.Write(type == typeof(int) ? (byte)0x38 : type == typeof(long) ? (byte)0x7F : (byte)0x3D);
                }
                WriteName(writer, property.Name);
            }

            var count = 0;
            foreach (var row in rows)
            {
                writer.Write((byte)0xD1);
                foreach (var property in properties)
                {
                    switch (property.GetValue(row))
                    {
                        case null:
                            writer.Write((short)-1);
                            break;
                        case string text:
                            writer.Write((short)(text.Length * 2));
                            writer.Write(Encoding.Unicode.GetBytes(text));
                            break;
                        case Guid guid:
                            writer.Write((byte)16);
                            writer.Write(guid.ToByteArray());
                            break;
                        case DateTime date:
                            var sqlDate = new SqlDateTime(date);
                            writer.Write(sqlDate.DayTicks);
                            writer.Write(sqlDate.TimeTicks);
                            break;
                        case int number:
                            writer.Write(number);
                            break;
                        case long number:
                            writer.Write(number);
                            break;
                    }
                }
                count++;
            }
            // DONEINPROC with more results to come and a row count.
            WriteDone(writer, 0xFF, 0x11, count);
        }

        private static void WriteName(BinaryWriter writer, string name)
        {
            writer.Write((byte)name.Length);
            writer.Write(Encoding.Unicode.GetBytes(name));
        }

        private static void WriteDone(BinaryWriter writer, byte token, short status, long count)
        {
            writer.Write(token);
            writer.Write(status);
            writer.Write((short)0);
            writer.Write(count);
        }
    }
}
