/*
 * Builds and parses EtherNet/IP and CIP messages as strings produced and consumed through
 * Serialize. List Identity, List Services and List Interfaces each have a request builder, a
 * response parser and a response builder, which nest a payload in CommonPacketFormat items behind
 * an EncapsulationHeader. Forward Open and Forward Close requests, and plain attribute or service
 * calls, are built as a CipRequest path followed by raw data. The Pack/Unpack pairs wrap a CIP
 * message in the CPF envelope for explicit DTLS, unconnected or connected traffic and strip it off
 * again. The only state shared between calls is the Random used for sender contexts and connection
 * ids.
 */
using System;
using System.Collections.Generic;

namespace LibEtherNetIPV2
{
    public class Messages
    {
        /// <summary>
        /// One generator per Messages instance, used for sender contexts and the point-to-point
        /// connection id. System.Random is not thread-safe, so one instance should not draw from it
        /// on several threads at once.
        /// </summary>
        private Random rand = new Random();
        /// <summary>
        /// Values 0..3 fill two bits; BuildNetworkConnectionParametersBitstring places them at bits
        /// 10-11 of the parameters word, and Parse_ForwardOpenRequest casts those bits back.
        /// </summary>
        public enum Priority
        {
            Low = 0,
            High = 1,
            Scheduled = 2,
            Urgent = 3
        }

        /// <summary>
        /// Values 0..3 become the low two bits of the transport class/trigger byte and are
        /// recovered with tc_b &amp; 3.
        /// </summary>
        public enum TransportClass
        {
            Class0 = 0,
            Class1 = 1,
            Class2 = 2,
            Class3 = 3
        }

        /// <summary>
        /// These enum values are not the wire encoding. On the wire, bits 13-14 hold Null=0,
        /// Multicast=1 and PointToPoint=2, so both directions go through explicit switches or
        /// if-chains rather than casts.
        /// </summary>
        public enum TransportType
        {
            PointToPoint = 0,
            Multicast = 1,
            Null = 2
        }
        /// <summary>
        /// Encoded at bits 4-5 of the transport byte (Cyclic 0, ChangeOfState 16,
        /// ApplicationTriggered 32) and decoded as (tc_b &gt;&gt; 4) &amp; 3.
        /// </summary>
        public enum Trigger
        {
            Cyclic = 0,
            ChangeOfState = 1,
            ApplicationTriggered = 2
        }
        /// <summary>
        /// Header-only request with zero length. Unlike the other list requests, it uses a fixed
        /// sender context instead of a random one.
        /// </summary>
        public string ListIdentityRequest()
        {
            EncapsulationHeader eH = new EncapsulationHeader();
            eH.Command = EncapsulationHeader.LIST_IDENTITY;
            eH.Length = 0;
            eH.Status = 0;
            eH.Options = 0;
            eH.SenderContext = 0x3e8;
            return eH.serialize();
        }

        /// <summary>
        /// Header-only request. rand.Next() is never negative, so the ulong cast always gives a
        /// value below 2^31.
        /// </summary>
        public string ListServicesRequest()
        {
            EncapsulationHeader eH = new EncapsulationHeader();
            eH.Command = EncapsulationHeader.LIST_SERVICES;
            eH.Length = 0;
            eH.Status = 0;
            eH.Options = 0;
            eH.SenderContext = (ulong)rand.Next();
            return eH.serialize();
        }

        public string ListInterfacesRequest()
        {
            EncapsulationHeader eH = new EncapsulationHeader();
            eH.Command = EncapsulationHeader.LIST_INTERFACES;
            eH.Length = 0;
            eH.Status = 0;
            eH.Options = 0;
            eH.SenderContext = (ulong)rand.Next();
            return eH.serialize();
        }

        /// <summary>
        /// Bit 7 marks the server side, bits 4-5 hold the trigger and bits 0-1 the class. Example:
        /// isServer=true, ChangeOfState, Class1 gives 128|16|1 = 145 (0x91).
        /// </summary>
        public byte BuildTransportClassTriggerBitstring(bool isServer, Trigger trigger, TransportClass tclass)
        {
            byte tc_b = 0;
            if (isServer)
                tc_b = (byte)(tc_b | 128);
            switch (trigger)
            {
                case Trigger.Cyclic:
                    break;
                case Trigger.ChangeOfState:
                    tc_b = (byte)(tc_b | 16);
                    break;
                case Trigger.ApplicationTriggered:
                    tc_b = (byte)(tc_b | 32);
                    break;
            }
            switch (tclass)
            {
                case TransportClass.Class0:
                    break;
                case TransportClass.Class1:
                    tc_b = (byte)(tc_b | 1);
                    break;
                case TransportClass.Class2:
                    tc_b = (byte)(tc_b | 2);
                    break;
                case TransportClass.Class3:
                    tc_b = (byte)(tc_b | 3);
                    break;
            }
            return tc_b;
        }
        /// <summary>
        /// Layout: bit 15 is set when the connection is not exclusive-owner, bits 13-14 hold the
        /// transport type, bits 10-11 the priority, bit 9 is set for variable size and bits 0-8 the
        /// size. Example: exclusive, PointToPoint, High, fixed, size 32 gives 0x4000|0x400|32 =
        /// 0x4420.
        /// </summary>
        public ushort BuildNetworkConnectionParametersBitstring(bool exclusiveOwner, TransportType ttype, Priority prio, bool fixedSize, uint size)
        {
            ushort cp_b = 0;
            if (!exclusiveOwner)
                cp_b = (ushort)(cp_b | 32768);
            switch (ttype)
            {
                case TransportType.Null:
                    break;
                case TransportType.Multicast:
                    cp_b = (ushort)(cp_b | 8192);
                    break;
                case TransportType.PointToPoint:
                    cp_b = (ushort)(cp_b | 16384);
                    break;
            }
            switch (prio)
            {
                case Priority.Low:
                    break;
                case Priority.High:
                    cp_b = (ushort)(cp_b | 0x400);
                    break;
                case Priority.Scheduled:
                    cp_b = (ushort)(cp_b | 0x800);
                    break;
                case Priority.Urgent:
                    cp_b = (ushort)(cp_b | 0xc00);
                    break;
            }
            if (!fixedSize)
                cp_b = (ushort)(cp_b | 512);
            // Debug.Assert fires only in debug builds. In release a size above 511 is masked
            // instead, so 512 encodes as 0 and 600 as 88.
            System.Diagnostics.Debug.Assert(size <= 511);
            cp_b = (ushort)(cp_b | (size & 511));
            return cp_b;
        }
        /// <summary>
        /// Returns only the data that follows the CIP request path, with fields in the same order
        /// Parse_ForwardOpenRequest reads them. Both directions take their own rate, then their
        /// parameter word from BuildNetworkConnectionParametersBitstring.
        /// </summary>
        public string ForwardOpenRequestCipData(Trigger trigger, TransportType ttype_ot, TransportType ttype_to, Priority prio_ot, Priority prio_to, uint rate_ot, uint rate_to,
            uint size_ot, uint size_to, bool isFixedSize_ot, bool isFixedSize_to, bool isExclusiveOwner_ot, bool isExclusiveOwner_to, byte[] connectionPath, byte timeoutMultiplier, TransportClass transportClass,
            bool isServer, ushort connectionSerialNumber)
        {
            // A random id is drawn only for point-to-point O->T; every other transport type sends
            // 0.
            uint otConnId;
            if (ttype_ot == TransportType.PointToPoint)
                otConnId = (uint)rand.Next();
            else
                otConnId = 0;

            string headerAndData = String.Empty;
            // Parse_ForwardOpenRequest reads these two leading bytes as priotick and ticksPerTime.
            headerAndData += Serialize.pack("=B", 0x07);
            headerAndData += Serialize.pack("=B", 0x0c);

            headerAndData += Serialize.pack("=L", 0);           // O->T connection ID is zero
            headerAndData += Serialize.pack("=L", otConnId);    // randomized id

            headerAndData += Serialize.pack("=H", connectionSerialNumber); 
            // The vendor id and originator serial are fixed values. ForwardCloseRequestCipData
            // repeats the same two, so a close carries the same pair as the open.
            headerAndData += Serialize.pack("=H", 0x011B); // originator vendor id
            headerAndData += Serialize.pack("=L", 0x12345678); // originator serial number

            headerAndData += Serialize.pack("=B", timeoutMultiplier);

            // Three reserved bytes, which the parser reads and discards.
            headerAndData += Serialize.pack("=B", 0x00);
            headerAndData += Serialize.pack("=B", 0x00);
            headerAndData += Serialize.pack("=B", 0x00);

            headerAndData += Serialize.pack("=L", rate_ot);
            headerAndData += Serialize.pack("=H", BuildNetworkConnectionParametersBitstring(isExclusiveOwner_ot, ttype_ot, prio_ot, isFixedSize_ot, size_ot));

            headerAndData += Serialize.pack("=L", rate_to);
            headerAndData += Serialize.pack("=H", BuildNetworkConnectionParametersBitstring(isExclusiveOwner_to, ttype_to, prio_to, isFixedSize_to, size_to));

            headerAndData += Serialize.pack("=B", BuildTransportClassTriggerBitstring(isServer, trigger, transportClass));

            // The path is counted in 16-bit words, so a 6-byte path gives 3. The cast to byte
            // limits the count to 255 words.
            byte size_cp = (byte)(connectionPath.Length / 2);
            headerAndData += Serialize.pack("=B", size_cp); // number of 16 bit words of the following connection path
            for (int i = 0; i < connectionPath.Length; i++)
                headerAndData += Serialize.pack("=B", connectionPath[i]);
            return headerAndData;
        }

        /// <summary>
        /// Prepends a CipRequest header (service 0x54, class 0x06, instance 0x01) to the body from
        /// ForwardOpenRequestCipData. ClearAllParameters runs first so that only this path is
        /// serialized.
        /// </summary>
        public string ForwardOpenRequestCip(Trigger trigger, TransportType ttype_ot, TransportType ttype_to, Priority prio_ot, Priority prio_to, uint rate_ot, uint rate_to,
            uint size_ot, uint size_to, bool isFixedSize_ot, bool isFixedSize_to, bool isExclusiveOwner_ot, bool isExclusiveOwner_to, byte[] connectionPath, byte timeoutMultiplier,
            TransportClass transportClass, bool isServer, ushort connectionSerialNumber)
        {
            CipRequest cipRequest = new CipRequest();
            cipRequest.ClearAllParameters();
            cipRequest.setService(0x54);
            cipRequest.addClassId(0x06);
            cipRequest.addInstanceId(0x01);
            string str = cipRequest.serialize();
            str += ForwardOpenRequestCipData(trigger, ttype_ot, ttype_to, prio_ot, prio_to, rate_ot, rate_to, size_ot, size_to, isFixedSize_ot, isFixedSize_to,
                                             isExclusiveOwner_ot, isExclusiveOwner_to, connectionPath, timeoutMultiplier, transportClass, isServer, connectionSerialNumber);

            return str;
        }

        /// <summary>
        /// Consumes stream by ref, starting where ForwardOpenRequestCipData's output begins, so any
        /// CIP request header must already have been removed. Every out value is assigned before
        /// the transport types are checked. Returns false only when either direction's transport
        /// bits equal 3; both ttype outs are then Null.
        /// </summary>
        public bool Parse_ForwardOpenRequest(ref string stream, out bool isServer, out Trigger trigger, out TransportType ttype_ot, out TransportType ttype_to,
            out Priority prio_ot, out Priority prio_to, out uint rate_ot, out uint rate_to, out uint size_ot, out uint size_to, out bool isFixedSize_ot, out bool isFixedSize_to,
            out bool isExclusiveOwner_ot, out bool isExclusiveOwner_to, out byte[] connectionPath, out byte timeoutMultiplier, out TransportClass transportClass,
            out ushort connectionSerialNumber, out uint otConnId, out uint toConnId, out ushort vendorId, out uint origSerialNo)
        {
            byte priotick = Serialize.unpack_usint(ref stream);
            byte ticksPerTime = Serialize.unpack_usint(ref stream);
            otConnId = Serialize.unpack_udint(ref stream);
            toConnId = Serialize.unpack_udint(ref stream);
            connectionSerialNumber = Serialize.unpack_uint(ref stream);
            vendorId = Serialize.unpack_uint(ref stream);
            origSerialNo = Serialize.unpack_udint(ref stream);
            timeoutMultiplier = Serialize.unpack_usint(ref stream);
            // The reserved bytes are read only to advance the stream.
            byte reserved0 = Serialize.unpack_usint(ref stream);
            byte reserved1 = Serialize.unpack_usint(ref stream);
            byte reserved2 = Serialize.unpack_usint(ref stream);
            rate_ot = Serialize.unpack_udint(ref stream);
            ushort cp_b_ot = Serialize.unpack_uint(ref stream);
            rate_to = Serialize.unpack_udint(ref stream);
            ushort cp_b_to = Serialize.unpack_uint(ref stream);
            byte tc_b = Serialize.unpack_usint(ref stream);
            byte size_cp = Serialize.unpack_usint(ref stream);
            // The word count byte is doubled to a byte count, so the path array is always
            // even-length and holds at most 510 bytes.
            connectionPath = new byte[size_cp * 2];
            for (int i = 0; i < size_cp * 2; i++)
                connectionPath[i] = Serialize.unpack_usint(ref stream);
            isServer = (tc_b & 128) != 0;
            transportClass = (TransportClass)(tc_b & 3);
            trigger = (Trigger)((tc_b >> 4) & 3);
            // These checks invert the builder: a clear bit 15 means exclusive owner and a clear
            // bit 9 means fixed size. Example: 0x4420 decodes to exclusive, PointToPoint, High,
            // fixed and size 32.
            isExclusiveOwner_ot = (cp_b_ot & 32768) == 0;
            isExclusiveOwner_to = (cp_b_to & 32768) == 0;
            prio_ot = (Priority)((cp_b_ot >> 10) & 3);
            prio_to = (Priority)((cp_b_to >> 10) & 3);
            isFixedSize_ot = (cp_b_ot & 512) == 0;
            isFixedSize_to = (cp_b_to & 512) == 0;
            size_ot = cp_b_ot & 511u;
            size_to = cp_b_to & 511u;
            // Bits 13-14 are tested one value at a time. Value 3 has no TransportType, so parsing
            // stops with false.
            if (((cp_b_ot >> 13) & 3) == 0x0)
                ttype_ot = TransportType.Null;
            else if (((cp_b_ot >> 13) & 3) == 0x1)
                ttype_ot = TransportType.Multicast;
            else if (((cp_b_ot >> 13) & 3) == 0x2)
                ttype_ot = TransportType.PointToPoint;
            else
            {
                ttype_ot = TransportType.Null;
                ttype_to = TransportType.Null;
                return false;
            }
            // The T->O word is checked only after O->T passed, so an invalid O->T value returns
            // before T->O is looked at.
            if (((cp_b_to >> 13) & 3) == 0x0)
                ttype_to = TransportType.Null;
            else if (((cp_b_to >> 13) & 3) == 0x1)
                ttype_to = TransportType.Multicast;
            else if (((cp_b_to >> 13) & 3) == 0x2)
                ttype_to = TransportType.PointToPoint;
            else
            {
                ttype_ot = TransportType.Null;
                ttype_to = TransportType.Null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Forward Close data carries no connection ids, rates or timeout multiplier. After the
        /// path word count comes a reserved zero byte, which Forward Open does not have.
        /// </summary>
        public string ForwardCloseRequestCipData(ushort connectionSerialNumber, byte[] requestPath)
        {
            string cipData = String.Empty;
            cipData += Serialize.pack("=B", 0x07);
            cipData += Serialize.pack("=B", 0x0c);
            cipData += Serialize.pack("=H", connectionSerialNumber);
            cipData += Serialize.pack("=H", 0x11b); // owner vendor id
            cipData += Serialize.pack("=L", 0x12345678); // owner serial number
            byte size_cp = (byte)(requestPath.Length / 2);
            cipData += Serialize.pack("=B", size_cp); // number of 16 bit words of the following connection path
            cipData += Serialize.pack("=B", 0x00); // reserved
            for (int i = 0; i < requestPath.Length; i++)
                cipData += Serialize.pack("=B", requestPath[i]);

            return cipData;
        }

        /// <summary>
        /// Same class and instance as ForwardOpenRequestCip, but with service 0x4e, followed by the
        /// body from ForwardCloseRequestCipData.
        /// </summary>
        public string ForwardCloseRequestCip(ushort connectionSerialNumber, byte[] requestPath)
        {
            CipRequest cipRequest = new CipRequest();
            cipRequest.ClearAllParameters();
            cipRequest.setService(0x4e);
            cipRequest.addClassId(0x06);
            cipRequest.addInstanceId(0x01);
            string str = cipRequest.serialize();

            str += ForwardCloseRequestCipData(connectionSerialNumber, requestPath);

            return str;
        }

        /// <summary>
        /// Swaps the two bytes of a 16-bit value, e.g. 0x1234 becomes 0x3412. The 0x00FF mask
        /// removes the sign bits that the arithmetic right shift brings in for negative values.
        /// </summary>
        public short SwapIntBytes(short value)
        {
            return (short)((value >> 8 & 0x00FF) | (value << 8 & 0xFF00));
        }

        public ushort SwapUintBytes(ushort value)
        {
            return (ushort)((value >> 8 & 0x00FF) | (value << 8 & 0xFF00));
        }

        /// <summary>
        /// Byte-swaps each 16-bit half and exchanges the halves, which reverses all four bytes:
        /// 0x11223344 becomes 0x44332211.
        /// </summary>
        public uint SwapUdintBytes(uint value)
        {
            return (uint)SwapUintBytes((ushort)((value & 0x0000FFFF) >> 0)) << 16 |
                         SwapUintBytes((ushort)((value & 0xFFFF0000) >> 16));
        }

        /// <summary>
        /// Parses a full List Identity reply: header, then CPF, then item 0 in the order
        /// ListIdentityResponse(ushort, ...) writes it. Item 1, if present, fills the security
        /// outputs.
        /// </summary>
        public void ListIdentityResponse(string msg, out ushort EncapsulationProtocolVersion, out short sin_family, out ushort sin_port, out uint sin_addr,
                                          out byte[] sin_zero, out ushort VendorId, out ushort DeviceType, out ushort ProductCode, out byte[] Revision,
                                          out ushort Status, out uint SerialNumber, out String ProductName, out byte State,
                                          out ushort SecurityProfiles, out byte CipSecurityState, out byte EipSecurityState,
                                          out byte IanaPortState, out ushort SecurityProfilesConfigured)
        {
            EncapsulationHeader EH = new EncapsulationHeader();
            EH.ParseHeader(msg);
            // From here on, msg is consumed by each unpack call, so the reads below must keep the
            // wire order.
            msg = EH.GetPayload(msg);
            CommonPacketFormat cpf = new CommonPacketFormat();
            cpf.Parse(msg);
            msg = cpf.GetDataByItemIndex(0);

            EncapsulationProtocolVersion = Serialize.unpack_uint(ref msg);
            sin_family = Serialize.unpack_int(ref msg);
            // The socket address fields are byte-swapped after unpacking because they travel in
            // the opposite byte order from the other fields. The builder swaps them back the same
            // way.
            sin_family = SwapIntBytes(sin_family);
            sin_port = Serialize.unpack_uint(ref msg);
            sin_port = SwapUintBytes(sin_port);
            sin_addr = Serialize.unpack_udint(ref msg);
            sin_addr = SwapUdintBytes(sin_addr);
            sin_zero = new byte[8];
            // Bytes are stored from index 7 down to 0. The builder writes them in the same
            // reversed order, so a round trip keeps the array intact.
            for (int i = 7; i >= 0; i--)
                sin_zero[i] = Serialize.unpack_usint(ref msg);
            VendorId = Serialize.unpack_uint(ref msg);
            DeviceType = Serialize.unpack_uint(ref msg);
            ProductCode = Serialize.unpack_uint(ref msg);
            Revision = new byte[2];
            Revision[0] = Serialize.unpack_usint(ref msg);
            Revision[1] = Serialize.unpack_usint(ref msg);
            Status = Serialize.unpack_uint(ref msg);
            SerialNumber = Serialize.unpack_udint(ref msg);
            // The product name is length-prefixed by one byte, and each following byte becomes one
            // char.
            int nameLen = Serialize.unpack_usint(ref msg);
            ProductName = "";
            for (int i = 0; i < nameLen; i++)
                ProductName += new string((char)Serialize.unpack_usint(ref msg), 1);
            State = Serialize.unpack_usint(ref msg);
            // Defaults used when the reply has no second item or it cannot be read.
            SecurityProfiles = 0;
            CipSecurityState = 0;
            EipSecurityState = 0;
            IanaPortState = 0;
            SecurityProfilesConfigured = 0;

            // Any exception while reading the optional second item is swallowed. Fields already
            // read keep their values and the rest stay 0.
            try
            {
                msg = cpf.GetDataByItemIndex(1);
                if (msg != null)
                {
                    SecurityProfiles = Serialize.unpack_uint(ref msg);
                    CipSecurityState = Serialize.unpack_usint(ref msg);
                    EipSecurityState = Serialize.unpack_usint(ref msg);
                    IanaPortState = Serialize.unpack_usint(ref msg);
                    SecurityProfilesConfigured = Serialize.unpack_uint(ref msg);
                }
            }
            catch { }
        }

        /// <summary>
        /// The service name is always read as exactly 16 bytes, so trailing zero padding ends up as
        /// '\0' chars in NameOfService.
        /// </summary>
        public void ListServicesResponse(string msg, out ushort EncapsulationProtocolVersion, out ushort CapabilityFlags, out String NameOfService)
        {
            EncapsulationHeader EH = new EncapsulationHeader();
            EH.ParseHeader(msg);
            msg = EH.GetPayload(msg);
            CommonPacketFormat cpf = new CommonPacketFormat();
            cpf.Parse(msg);
            msg = cpf.GetDataByItemIndex(0);

            EncapsulationProtocolVersion = Serialize.unpack_uint(ref msg);
            CapabilityFlags = Serialize.unpack_uint(ref msg);
            NameOfService = String.Empty;
            for (int i = 0; i < 16; i++)
            {
                NameOfService += (char)Serialize.unpack_usint(ref msg);
            }
        }

        /// <summary>
        /// Collects the raw data of every CPF item. The loop stops at the first index for which
        /// GetDataByItemIndex returns null, so an empty CPF gives an empty list.
        /// </summary>
        public void ListInterfacesResponse(string msg, out List<string> items)
        {
            EncapsulationHeader EH = new EncapsulationHeader();
            EH.ParseHeader(msg);
            msg = EH.GetPayload(msg);
            CommonPacketFormat cpf = new CommonPacketFormat();
            cpf.Parse(msg);

            items = new List<string>();
            for (int index = 0; (msg = cpf.GetDataByItemIndex(index)) != null; index++)
            {
                items.Add(msg);
            }
        }

        /// <summary>
        /// Builds a List Services reply with version 1 and capability flags 256+32 (0x120). The
        /// name is 14 chars plus two zero bytes, making the 16 bytes that
        /// ListServicesResponse(string, ...) reads.
        /// </summary>
        public string ListServicesResponse()
        {
            string cipService = "";
            String name = "Communications"; 
            cipService += Serialize.pack_uint(1);
            cipService += Serialize.pack_uint(256 + 32);
            for (int i = 0; i < name.Length; i++)
            {
                cipService += Serialize.pack_usint((byte)name[i]);
            }
            cipService += Serialize.pack_usint(0);
            cipService += Serialize.pack_usint(0);

            CommonPacketFormat CPF = new CommonPacketFormat();

            CPF.ClearAllParameters();
            // The item length is taken from the packed string, which assumes one char per byte in
            // the Serialize output.
            CPF.AddItem(0x100, (ushort)cipService.Length, cipService);
            cipService = CPF.serialize();

            EncapsulationHeader EH = new EncapsulationHeader();
            EH.ClearAllParameters();
            EH.Command = EncapsulationHeader.LIST_SERVICES;
            EH.Session = 0;
            EH.Status = 0;
            EH.SenderContext = 1234;
            EH.Options = 0;
            // The header length covers only the serialized CPF that follows it, not the header
            // itself.
            EH.Length = (ushort)(cipService.Length);

            return EH.serialize() + cipService;
        }

        /// <summary>
        /// Replies with an empty CPF, which ListInterfacesResponse(string, ...) parses as an empty
        /// list.
        /// </summary>
        public string ListInterfacesResponse()
        {
            CommonPacketFormat CPF = new CommonPacketFormat();
            CPF.ClearAllParameters();
            string cmdPayload = CPF.serialize();

            EncapsulationHeader EH = new EncapsulationHeader();
            EH.ClearAllParameters();
            EH.Command = EncapsulationHeader.LIST_INTERFACES;
            EH.Session = 0;
            EH.Status = 0;
            EH.SenderContext = 1234;
            EH.Options = 0;
            EH.Length = (ushort)(cmdPayload.Length);

            return EH.serialize() + cmdPayload;
        }

        /// <summary>
        /// Inverse of the List Identity parser: same field order, same byte swaps and the same
        /// reversed sin_zero order. sin_zero needs at least 8 bytes and Revision at least 2. No
        /// security item is written.
        /// </summary>
        public string ListIdentityResponse(ushort EncapsulationProtocolVersion, short sin_family, ushort sin_port, uint sin_addr,
                                          byte[] sin_zero, ushort VendorId, ushort DeviceType, ushort ProductCode, byte[] Revision,
                                          ushort Status, uint SerialNumber, String ProductName, byte State)
        {
            string cipService = "";
            cipService += Serialize.pack_uint(EncapsulationProtocolVersion);
            cipService += Serialize.pack_int(SwapIntBytes(sin_family));
            cipService += Serialize.pack_uint(SwapUintBytes(sin_port));
            cipService += Serialize.pack_udint(SwapUdintBytes(sin_addr));
            for (int i = 7; i >= 0; i--)
                cipService += Serialize.pack_usint(sin_zero[i]);
            cipService += Serialize.pack_uint(VendorId);
            cipService += Serialize.pack_uint(DeviceType);
            cipService += Serialize.pack_uint(ProductCode);
            cipService += Serialize.pack_usint(Revision[0]);
            cipService += Serialize.pack_usint(Revision[1]);
            cipService += Serialize.pack_uint(Status);
            cipService += Serialize.pack_udint(SerialNumber);

            // The length and every char are cast to byte, so names longer than 255 chars get a
            // wrapped length prefix and chars above 0xFF lose their high byte.
            cipService += Serialize.pack_usint((byte)ProductName.Length);
            for (int i = 0; i < ProductName.Length; i++)
            {
                cipService += Serialize.pack_usint((byte)ProductName[i]);
            }
            cipService += Serialize.pack_usint(State);

            CommonPacketFormat CPF = new CommonPacketFormat();

            CPF.ClearAllParameters();
            CPF.AddItem(0x0C, (ushort)cipService.Length, cipService);
            cipService = CPF.serialize();

            EncapsulationHeader EH = new EncapsulationHeader();
            EH.ClearAllParameters();
            EH.Command = EncapsulationHeader.LIST_IDENTITY;
            EH.Session = 0;
            EH.Status = 0;
            EH.SenderContext = 1234;
            EH.Options = 0;
            EH.Length = (ushort)(cipService.Length);

            return EH.serialize() + cipService;
        }

        /// <summary>
        /// Generic request: a class/instance path with the given service, followed by sParamData
        /// appended unchanged.
        /// </summary>
        public string CallServiceRequestCip(uint classId, uint instanceId, byte serviceId, string sParamData)
        {
            CipRequest cipRequest = new CipRequest();
            cipRequest.ClearAllParameters();
            cipRequest.setService(serviceId);
            cipRequest.addClassId(classId);
            cipRequest.addInstanceId(instanceId);

            string str = cipRequest.serialize();

            str += sParamData;

            return str;
        }

        public string PackExplicitDtlsCpfMessage(string sCipMessage)
        {
            // cpf explicit message format:
            // Interface Handle: CIP, (UINT)             
            // Timeout           (UDINT) 
            // Status            (UDINT)
            // Data Area: CIP Service Request
            // - Start of service request:      Service ID (USINT)
            //                                  Request Path Size (USINT)
            //                                  Path (array of n USINT)
            //                                  Service Request Data (array of n USINT)

            sCipMessage = Serialize.pack_uint(1) + Serialize.pack_udint(1234) + Serialize.pack_udint(0) + sCipMessage;

            // A single CPF item of type 0x8003. Its length is the whole prefixed message, i.e. the
            // CIP message plus 10 bytes.
            CommonPacketFormat cpf = new CommonPacketFormat();
            cpf.AddItem(0x8003, (ushort)sCipMessage.Length, sCipMessage);

            return cpf.serialize();
        }

        /// <summary>
        /// Reverses PackExplicitDtlsCpfMessage: it takes item 0x8003 and reads the 2-byte handle
        /// and 4-byte timeout, which are then discarded, and the 4-byte status. The remainder is
        /// returned as the CIP message.
        /// </summary>
        public string UnpackExplicitDtlsCpfMessage(string sCpfMessage, out ushort encapStatus)
        {
            CommonPacketFormat cpf = new CommonPacketFormat();
            cpf.Parse(sCpfMessage);

            string sData = cpf.GetDataByItemType(0x8003);

            ushort if_handle = Serialize.unpack_uint(ref sData);
            uint timeout = Serialize.unpack_udint(ref sData);
            uint encapStatus_32bit = Serialize.unpack_udint(ref sData); // status is transmitted as 32 bit

            // Asserted only in debug builds. In release a status above 0xFFFF keeps just its low
            // 16 bits.
            System.Diagnostics.Debug.Assert(encapStatus_32bit <= 0xFFFF);
            encapStatus = (ushort)encapStatus_32bit;

            return sData;
        }

        /// <summary>
        /// Convenience overload that drops the status.
        /// </summary>
        public string UnpackExplicitDtlsCpfMessage(string sCpfMessage)
        {
            ushort encapStatus;
            return UnpackExplicitDtlsCpfMessage(sCpfMessage, out encapStatus);
        }

        public string PackUnconnectedCpfMessage(string sCipMessage)
        {
            // cpf unconnected message format:
            // Interface Handle  (UDINT) always 0
            // Timeout           (UINT) 
            // Encapsulated Packet:
            // - Item Count             (UINT)              
            // - Address Item           (UINT)          type code
            //                          (UINT)          length
            // - Unconnected Data Item  (UINT)          type code
            //                          (UINT)          length
            // Data Area: CIP Service Request
            // - Start of service request:      Service ID (USINT)
            //                                  Request Path Size (USINT)
            //                                  Path (array of n USINT)
            //                                  Service Request Data (array of n USINT)

            CommonPacketFormat cpf = new CommonPacketFormat();
            // Interface handle 0 (4 bytes) and timeout 30 (2 bytes) go in front of a CPF holding
            // an empty address item of type 0 and a data item 0xB2 that carries the CIP message.
            cpf.ClearAllParameters();
            cpf.AddItem(0x0000, 0, "");
            cpf.AddItem(0x00B2, (ushort)sCipMessage.Length, sCipMessage);

            return Serialize.pack("=L", 0) + Serialize.pack("=H", 30) + cpf.serialize();
        }

        public string UnpackUnconnectedCpfMessage(string sCpfMessage)
        {
            // cpf unconnected message format:
            // Interface Handle  (UDINT) always 0
            // Timeout           (UINT) 
            // Encapsulated Packet:
            // - Item Count             (UINT)              
            // - Address Item           (UINT)          type code
            //                          (UINT)          length
            // - Unconnected Data Item  (UINT)          type code
            //                          (UINT)          length
            // Data Area: CIP Service Request

            // Strip away interface/unconnected message header
            Serialize.unpack_udint(ref sCpfMessage);
            // Drops the 4-byte interface handle and 2-byte timeout that PackUnconnectedCpfMessage
            // writes, then returns the data of item 0xB2.
            Serialize.unpack_uint(ref sCpfMessage);

            CommonPacketFormat cpf = new CommonPacketFormat();
            cpf.Parse(sCpfMessage);
            return cpf.GetDataByItemType(0xB2);
        }

        public string PackConnectedCpfMessage(string sCipMessage, uint connectionId, ushort sequenceCount)
        {
            // cpf connected message format:
            // Interface Handle  (UDINT) always 0
            // Timeout           (UINT) 
            // Encapsulated Packet:
            // - Item Count             (UINT)              
            // - Address Item           (UINT)          type code
            //                          (UINT)          length
            //                          Connection ID   (UDINT)
            // - Connected Data Item    (UINT)          type code
            //                          (UINT)          length
            //                          Sequence Count  (UINT)
            // Data Area: CIP Service Request
            // - Start of service request:      Service ID (USINT)
            //                                  Request Path Size (USINT)
            //                                  Path (array of n USINT)
            //                                  Service Request Data (array of n USINT)

            CommonPacketFormat cpf = new CommonPacketFormat();
            // Address item 0xA1 carries the 4-byte connection id.
            cpf.AddItem(0xA1, 4, Serialize.pack_udint(connectionId));

            string data = Serialize.pack_uint(sequenceCount) + sCipMessage;
            // The declared length adds 2 for the sequence count placed in front of the CIP
            // message. Example: a 10-byte message gives a 12-byte item.
            cpf.AddItem(CpfItem.Transport_Type_Class_1, (ushort)(sCipMessage.Length + 2), data);

            return Serialize.pack("=L", 0) + Serialize.pack("=H", 30) + cpf.serialize();
        }

        public string UnpackConnectedCpfMessage(string sCpfMessage)
        {
            // Strip away interface/connected message header
            Serialize.unpack_udint(ref sCpfMessage);
            // Removes the same 6-byte prefix as the unconnected case.
            Serialize.unpack_uint(ref sCpfMessage);

            CommonPacketFormat cpf = new CommonPacketFormat();
            cpf.Parse(sCpfMessage);

            string data = cpf.GetDataByItemType(CpfItem.Transport_Type_Class_1);
            // The 2-byte sequence count is read only to remove it; the caller gets just the CIP
            // message.
            ushort sequenceCount = Serialize.unpack_uint(ref data);
            return data;
        }

        /// <summary>
        /// Path is class, instance and attribute, with sData appended as the value to write.
        /// </summary>
        public string SetAttributeSingleRequestCip(uint classId, uint instanceId, uint attributeId, string sData)
        {
            CipRequest cipRequest = new CipRequest();
            cipRequest.ClearAllParameters();
            cipRequest.setService((byte)CipRequest.Services.SetAttributeSingle);
            cipRequest.addClassId(classId);
            cipRequest.addInstanceId(instanceId);
            cipRequest.addAttributeId(attributeId);

            string str = cipRequest.serialize();
            str += sData;

            return str;
        }

        /// <summary>
        /// Same path as SetAttributeSingleRequestCip, with no data after it.
        /// </summary>
        public string GetAttributeSingleRequestCip(uint classId, uint instanceId, uint attributeId)
        {
            CipRequest cipRequest = new CipRequest();
            cipRequest.ClearAllParameters();
            cipRequest.setService((byte)CipRequest.Services.GetAttributeSigle);
            cipRequest.addClassId(classId);
            cipRequest.addInstanceId(instanceId);
            cipRequest.addAttributeId(attributeId);
            return cipRequest.serialize();
        }

        /// <summary>
        /// The path stops at the instance; no attribute id is added.
        /// </summary>
        public string GetAttributesAllRequestCip(uint classId, uint instanceId)
        {
            CipRequest cipRequest = new CipRequest();
            cipRequest.ClearAllParameters();
            cipRequest.setService((byte)CipRequest.Services.GetAttributeAll);
            cipRequest.addClassId(classId);
            cipRequest.addInstanceId(instanceId);
            return cipRequest.serialize();
        }
    }
}
