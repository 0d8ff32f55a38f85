// Plain stand-in for an EtherNet/IP device (adapter), for the tests and the example; it is not a
// real device. On its own loopback address it answers discovery on UDP 44818, runs encapsulation
// sessions on TCP 44818 (and in TLS on TCP 2221) with a small CIP object table (Identity, one
// assembly, Forward Open and Forward Close), echoes class 1 I/O on UDP 2222, and takes both over
// DTLS on UDP 2221 (DeviceSecure.cs). It answers with the library's own device-side code where
// that exists.
//
//     mono Device.exe <its loopback address> [product name]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LibEtherNetIPV2;

namespace Stubs
{
    public partial class Device
    {
        public const ushort VendorId = 0x011B;
        public const ushort DeviceType = 0x0C;
        public const ushort ProductCode = 0x0042;
        public static readonly byte[] Revision = { 2, 5 };
        public static readonly string[] Interfaces = { "port 1", "port 2" };

        public readonly string Address;
        public readonly string ProductName;
        public readonly uint SerialNumber;

        readonly Messages messages = new Messages();
        // class -> instance -> attribute -> value; only the assembly (class 4) is settable
        readonly Dictionary<uint, Dictionary<uint, SortedDictionary<uint, string>>> objects;
        // open class 3 connections: serial number -> { O->T id, T->O id }
        readonly Dictionary<ushort, uint[]> connections = new Dictionary<ushort, uint[]>();
        uint nextConnectionId = 0x1000;
        int lastSession = 0;
        uint ioSequence = 0;

        public static void Main(string[] args)
        {
            new Device(args[0], args.Length > 1 ? args[1] : "Stand-in device").Start();
            Console.WriteLine("Stand-in device listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public Device(string address, string productName)
        {
            Address = address;
            ProductName = productName;
            SerialNumber = Helpers.IPAddresstoUint(address);
            var identity = new SortedDictionary<uint, string>
            {
                { 1, Serialize.pack_uint(VendorId) },
                { 2, Serialize.pack_uint(DeviceType) },
                { 3, Serialize.pack_uint(ProductCode) },
                { 4, Serialize.byteArrayToString(Revision) },
                { 5, Serialize.pack_uint(0) },
                { 6, Serialize.pack_udint(SerialNumber) },
                { 7, Serialize.pack_usint((byte)productName.Length) + productName },
            };
            var assembly = new SortedDictionary<uint, string> { { 3, "\0\0\0\0" } };
            objects = new Dictionary<uint, Dictionary<uint, SortedDictionary<uint, string>>>
            {
                { 1, new Dictionary<uint, SortedDictionary<uint, string>> { { 1, identity } } },
                { 4, new Dictionary<uint, SortedDictionary<uint, string>> { { 100, assembly } } },
            };
        }

        public void Start()
        {
            IPAddress own = IPAddress.Parse(Address);
            Socket discovery = Udp(new IPEndPoint(own, 44818));
            Socket broadcast = Udp(new IPEndPoint(IPAddress.Parse("127.255.255.255"), 44818));
            Run(() => Serve(discovery, discovery, Discovery));
            Run(() => Serve(broadcast, discovery, Discovery));

            Socket io = Udp(new IPEndPoint(own, 2222));
            Run(() => Serve(io, io, IoEcho, 2222));

            Listen(new IPEndPoint(own, 44818), stream => stream);
            StartSecure(own);
        }

        /// <summary>
        /// Runs an encapsulation session for each TCP connection, on the stream that open makes of
        /// it.
        /// </summary>
        void Listen(IPEndPoint endPoint, Func<Stream, Stream> open)
        {
            var listener = new TcpListener(endPoint);
            listener.Start();
            Run(() => { while (true) { TcpClient client = listener.AcceptTcpClient(); Run(() => Session(open(client.GetStream()))); } });
        }

        static void Run(ThreadStart body)
        {
            new Thread(() => { try { body(); } catch (Exception) { } }) { IsBackground = true }.Start();
        }

        static Socket Udp(IPEndPoint endPoint)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Bind(endPoint);
            return socket;
        }

        /// <summary>
        /// Hands each datagram to answer and sends what it returns from replyFrom, to the sender or,
        /// with a port given, to that port on the sender's address.
        /// </summary>
        static void Serve(Socket socket, Socket replyFrom, Func<string, string> answer, int port = 0)
        {
            byte[] buffer = new byte[65536];
            while (true)
            {
                EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                int n = socket.ReceiveFrom(buffer, ref sender);
                try
                {
                    string reply = answer(Serialize.byteArrayToString(buffer, n));
                    if (port != 0)
                        sender = new IPEndPoint(((IPEndPoint)sender).Address, port);
                    if (reply != null)
                        replyFrom.SendTo(Serialize.stringToByteArray(reply), sender);
                }
                catch (Exception)
                {
                    // a datagram the device cannot read gets no answer
                }
            }
        }

        string Discovery(string request)
        {
            var header = new EncapsulationHeader();
            header.ParseHeader(request);
            switch (header.Command)
            {
                case EncapsulationHeader.LIST_IDENTITY:
                    return messages.ListIdentityResponse(1, 2, 44818, Helpers.IPAddresstoUint(Address), new byte[8], VendorId, DeviceType, ProductCode,
                                                         Revision, 0, SerialNumber, ProductName, 3);
                case EncapsulationHeader.LIST_SERVICES:
                    return messages.ListServicesResponse();
                case EncapsulationHeader.LIST_INTERFACES:
                    var cpf = new CommonPacketFormat();
                    foreach (string name in Interfaces)
                        cpf.AddItem(0x0001, (ushort)name.Length, name);
                    string items = cpf.serialize();
                    header.Length = (ushort)items.Length;
                    return header.serialize() + items;
            }
            return null;
        }

        string IoEcho(string packet)
        {
            var cpf = new CommonPacketFormat();
            cpf.Parse(packet);
            string address = cpf.GetDataByItemType(0x8002);
            string data = cpf.GetDataByItemType(CpfItem.Transport_Type_Class_1);
            if (address == null || data == null)
                return null;

            uint sequence = ioSequence++;
            var reply = new CommonPacketFormat();
            // The reply reuses the connection id of the datagram it answers, and it is sent only
            // in answer to a datagram, whereas a real adapter produces its data on its own T->O
            // connection id at the requested packet interval.
            reply.AddItem(0x8002, 8, address.Substring(0, 4) + Serialize.pack_udint(sequence));
            reply.AddItem(CpfItem.Transport_Type_Class_1, (ushort)(data.Length + 2), Serialize.pack_uint((ushort)sequence) + data);
            return reply.serialize();
        }

        static string Read(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int done = 0, n; done < count; done += n)
                if ((n = stream.Read(buffer, done, count - done)) <= 0)
                    return null;
            return Serialize.byteArrayToString(buffer);
        }

        /// <summary>
        /// One encapsulation session: each request gets a reply with the same header, its status,
        /// the session handle and the reply's length.
        /// </summary>
        void Session(Stream stream)
        {
            uint session = 0;
            try
            {
                string head;
                while ((head = Read(stream, 24)) != null)
                {
                    var header = new EncapsulationHeader();
                    header.ParseHeader(head);
                    string payload = Read(stream, header.Length);
                    string reply = string.Empty;
                    switch ((EncapsulationHeader.EncapsulationHeaderCommand)header.Command)
                    {
                        case EncapsulationHeader.EncapsulationHeaderCommand.RegisterSession:
                            // Any protocol version and options in the request are accepted and
                            // echoed back, whereas a real target answers an unsupported
                            // encapsulation protocol version with an error status instead of a
                            // session.
                            session = header.Session = (uint)Interlocked.Increment(ref lastSession);
                            reply = payload;
                            break;
                        case EncapsulationHeader.EncapsulationHeaderCommand.UnRegisterSession:
                            return;
                        case EncapsulationHeader.EncapsulationHeaderCommand.SendRRData:
                        case EncapsulationHeader.EncapsulationHeaderCommand.SendUnitData:
                            if (session == 0 || header.Session != session)
                                header.Status = 0x64;
                            else if ((reply = SendData(header.Command, payload)) == null)
                                header.Status = 0x03;
                            break;
                        // Every other command gets an error status here, NOP, ListIdentity,
                        // ListServices and ListInterfaces among them, whereas a real target also
                        // answers the three list commands over TCP and sends no reply at all to
                        // NOP.
                        default:
                            header.Status = 0x01;
                            break;
                    }
                    reply = reply ?? string.Empty;
                    header.Length = (ushort)reply.Length;
                    byte[] bytes = Serialize.stringToByteArray(header.serialize() + reply);
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            finally
            {
                stream.Close();
            }
        }

        /// <summary>
        /// SendRRData carries an unconnected request in item 0xB2; SendUnitData a connected one in
        /// items 0xA1 (connection id) and 0xB1 (sequence count, request). Null for a connection that
        /// is not open.
        /// </summary>
        string SendData(ushort command, string payload)
        {
            var cpf = new CommonPacketFormat();
            cpf.Parse(payload.Substring(6));
            if (command == (ushort)EncapsulationHeader.EncapsulationHeaderCommand.SendRRData)
                return messages.PackUnconnectedCpfMessage(HandleCip(cpf.GetDataByItemType(0xB2)));

            string item = cpf.GetDataByItemType(0xA1);
            uint connectionId = Serialize.unpack_udint(ref item);
            string data = cpf.GetDataByItemType(CpfItem.Transport_Type_Class_1);
            uint[] connection;
            lock (objects)
                connection = connections.Values.FirstOrDefault(c => c[0] == connectionId);
            if (connection == null)
                return null;
            ushort sequence = Serialize.unpack_uint(ref data);
            return messages.PackConnectedCpfMessage(HandleCip(data), connection[1], sequence);
        }

        class CipError : Exception
        {
            public readonly byte Status;
            public readonly ushort[] Extended;

            public CipError(byte status, params ushort[] extended)
            {
                Status = status;
                Extended = extended;
            }
        }

        /// <summary>
        /// Answers one CIP request: the reply service, a reserved byte, the general status, the
        /// count of extended status words, those words and the reply data.
        /// </summary>
        public string HandleCip(string request)
        {
            byte service = (byte)request[0];
            string path = request.Substring(2, request[1] * 2);
            string data = request.Substring(2 + path.Length);
            byte status = 0;
            ushort[] extended = new ushort[0];
            try
            {
                lock (objects)
                    data = Service(service, path, data);
            }
            catch (CipError e)
            {
                status = e.Status;
                extended = e.Extended;
                data = string.Empty;
            }
            string reply = Serialize.pack_usint((byte)(service | 0x80)) + Serialize.pack_usint(0) + Serialize.pack_usint(status) + Serialize.pack_usint((byte)extended.Length);
            foreach (ushort word in extended)
                reply += Serialize.pack_uint(word);
            return reply + data;
        }

        string Service(byte service, string path, string data)
        {
            if (path.Length >= 10 && path[0] == 0x34)
            {
                CheckElectronicKey(path.Substring(2, 8));
                path = path.Substring(10);
            }
            var parser = new RequestPathParser();
            if (!parser.Parse(Serialize.pack_usint((byte)(path.Length / 2)) + path) || parser.classIds.Count == 0 || parser.instanceIds.Count == 0)
                throw new CipError(0x04);
            uint classId = parser.classIds[0];
            uint instanceId = parser.instanceIds[0];

            if (classId == 6 && instanceId == 1 && service == 0x54)
                return ForwardOpen(data);
            if (classId == 6 && instanceId == 1 && service == 0x4E)
                return ForwardClose(data);

            Dictionary<uint, SortedDictionary<uint, string>> instances;
            SortedDictionary<uint, string> attributes;
            if (!objects.TryGetValue(classId, out instances) || !instances.TryGetValue(instanceId, out attributes))
                throw new CipError(0x05);
            bool hasAttribute = parser.attributeIds.Count > 0 && attributes.ContainsKey(parser.attributeIds[0]);

            switch (service)
            {
                case (byte)CipRequest.Services.GetAttributeAll:
                    return string.Concat(attributes.Values);
                case (byte)CipRequest.Services.GetAttributeSigle:
                    if (!hasAttribute)
                        throw new CipError(0x14);
                    return attributes[parser.attributeIds[0]];
                case (byte)CipRequest.Services.SetAttributeSingle:
                    if (!hasAttribute)
                        throw new CipError(0x14);
                    if (classId != 4)
                        throw new CipError(0x0E);
                    // Data of any length replaces the stored value, whereas a real assembly
                    // rejects data whose size differs from the attribute's size.
                    attributes[parser.attributeIds[0]] = data;
                    return string.Empty;
                default:
                    throw new CipError(0x08);
            }
        }

        /// <summary>
        /// Format 4 key: vendor, device type, product code, major revision (bit 7: compatible) and
        /// minor revision. A compatible key takes any minor revision from its own upwards.
        /// </summary>
        void CheckElectronicKey(string key)
        {
            ushort vendor = Serialize.unpack_uint(ref key);
            ushort deviceType = Serialize.unpack_uint(ref key);
            ushort productCode = Serialize.unpack_uint(ref key);
            byte major = Serialize.unpack_usint(ref key);
            byte minor = Serialize.unpack_usint(ref key);
            // Each key field must equal this device's own value, whereas in a real target a zero
            // in a key field matches any value.
            if (vendor != VendorId || productCode != ProductCode)
                throw new CipError(0x01, 0x0114);
            if (deviceType != DeviceType)
                throw new CipError(0x01, 0x0115);
            if ((major & 0x7F) != Revision[0] || ((major & 0x80) != 0 ? Revision[1] < minor : Revision[1] != minor))
                throw new CipError(0x01, 0x0116);
        }

        string ForwardOpen(string data)
        {
            bool isServer, fixedOt, fixedTo, ownerOt, ownerTo;
            Messages.Trigger trigger;
            Messages.TransportType typeOt, typeTo;
            Messages.Priority prioOt, prioTo;
            Messages.TransportClass transportClass;
            uint rateOt, rateTo, sizeOt, sizeTo, otConnId, toConnId, origSerial;
            byte[] path;
            byte multiplier;
            ushort serial, vendor;
            if (!messages.Parse_ForwardOpenRequest(ref data, out isServer, out trigger, out typeOt, out typeTo, out prioOt, out prioTo, out rateOt, out rateTo,
                    out sizeOt, out sizeTo, out fixedOt, out fixedTo, out ownerOt, out ownerTo, out path, out multiplier, out transportClass,
                    out serial, out otConnId, out toConnId, out vendor, out origSerial))
                throw new CipError(0x01, 0x0108);

            otConnId = nextConnectionId++;
            // Connections are keyed by the connection serial number alone, and a repeated serial
            // overwrites the earlier entry, whereas a real target tells connections apart by
            // serial number, vendor and originator serial together and rejects a duplicate Forward
            // Open.
            connections[serial] = new[] { otConnId, toConnId };
            // the reply carries the requested RPIs as the actual ones
            return Serialize.pack_udint(otConnId) + Serialize.pack_udint(toConnId) + Serialize.pack_uint(serial) + Serialize.pack_uint(vendor)
                 + Serialize.pack_udint(origSerial) + Serialize.pack_udint(rateOt) + Serialize.pack_udint(rateTo)
                 + Serialize.pack_usint(0) + Serialize.pack_usint(0);
        }

        string ForwardClose(string data)
        {
            data = data.Substring(2);
            ushort serial = Serialize.unpack_uint(ref data);
            // Only the serial number is matched here; the vendor and originator serial that follow
            // it are not compared, as a real target would compare them.
            if (!connections.Remove(serial))
                throw new CipError(0x01, 0x0107);
            return Serialize.pack_uint(serial) + data.Substring(0, 6) + Serialize.pack_usint(0) + Serialize.pack_usint(0);
        }
    }
}
