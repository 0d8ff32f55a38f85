/*
 * Holds the six fields of an EtherNet/IP encapsulation header and converts them to and from the
 * library's string form. serialize and ParseHeader handle the fields in the same order: command,
 * length, session, status, sender context, options. Together these take 2+2+4+4+8+4 = 24 bytes,
 * the size that ParseHeader requires and GetPayload skips.
 */
namespace LibEtherNetIPV2
{
    public class EncapsulationHeader
    {
        public enum EncapsulationHeaderCommand : int {
            NOP = 0x00,
            ListServices = 0x04,
            ListIdentity = 0x63,
            ListInterfaces = 0x64,
            RegisterSession = 0x65,
            UnRegisterSession = 0x66,
            SendRRData = 0x6f,
            SendUnitData = 0x70 
        }

        /// <summary>
        /// Copies of the command codes typed as ushort, so they compare directly with the ushort
        /// Command field.
        /// </summary>
        public const ushort LIST_SERVICES = (ushort)EncapsulationHeaderCommand.ListServices;
        public const ushort LIST_IDENTITY = (ushort)EncapsulationHeaderCommand.ListIdentity;
        public const ushort LIST_INTERFACES = (ushort)EncapsulationHeaderCommand.ListInterfaces;

        public ushort       Command = 0;
        public ushort		Length = 0;
        public uint			Session = 0; // EThernet/IP Session ID, SHOULD BE CAPTURED FROM "RegisterSession" RESPONSE ...
        public uint			Status = 0;
        public ulong		SenderContext = 0;
        public uint			Options = 0;

        public string serialize()
        {
            string str = "";

            str += Serialize.pack_uint(Command);
            str += Serialize.pack_uint(Length);
            str += Serialize.pack_udint(Session);
            str += Serialize.pack_udint(Status);
            str += Serialize.pack_ulint(SenderContext);
            str += Serialize.pack_udint(Options);
            return str;
        }

        /// <summary>
        /// On false the fields are left unchanged. Reading through ref only moves this method's
        /// copy of the parameter, so the caller's string still begins with the header, which is why
        /// GetPayload skips the header separately.
        /// </summary>
        public bool ParseHeader(string stream)
        {
            if (stream != null && stream.Length >= 24) // at minimum should be able to see header ...
            {
                Command = Serialize.unpack_uint(ref stream);
                Length = Serialize.unpack_uint(ref stream);
                Session = Serialize.unpack_udint(ref stream);
                Status = Serialize.unpack_udint(ref stream);
                SenderContext = Serialize.unpack_ulint(ref stream);
                Options = Serialize.unpack_udint(ref stream);
                return true;
            }
            else return false;
        }

        public string GetPayload(string stream)
        {
            // Expects at least 24 characters, as ParseHeader checks; exactly 24 gives an empty
            // payload.
            return stream.Substring(24);
        }

        /// <summary>
        /// Session is cleared too, so a reused header has no session until it is set again.
        /// </summary>
        public void ClearAllParameters() 
        {
            Command = 0;
            Length = 0;
            Session = 0;
            Status = 0;
            SenderContext = 0;
            Options = 0;
        }
    }
}
