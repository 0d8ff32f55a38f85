/*
 * Runs three EtherNet/IP discovery exchanges over an EipCommunication. ListIdentity goes out
 * through send with no target address, while ListServices and ListInterfaces go to one address
 * through sendTo. Each method opens inbound connections on localIp, sends its request once, then
 * reads replies until timeout seconds have passed since the call began. Only replies whose
 * encapsulation command matches the request are parsed; all others are dropped. Receive errors are
 * swallowed, so collection always runs to the deadline, and results come back as DeviceIdentity
 * objects, DeviceService objects or a string list.
 */
namespace LibEtherNetIPV2
{
    using System;
    using System.Collections.Generic;

    public class SimpleScanner
    {
        #region Discovery (ListIdentity)

        /// <summary>
        /// timeout is in seconds because it is compared against TotalSeconds; localIp selects where
        /// the inbound connections are created.
        /// </summary>
        public List<DeviceIdentity> DiscoverDevices(EipCommunication eipComm, string localIp, int timeout)
        {
            List<DeviceIdentity> replies = new List<DeviceIdentity>();

            Messages msg = new Messages();

            DateTime now_st = DateTime.Now;
            // The start time is taken as seconds since 1970 UTC, and the deadline is this value
            // plus timeout.
            TimeSpan t_now = now_st.ToUniversalTime() - new DateTime(1970, 1, 1);
            double now = t_now.TotalSeconds;

            eipComm.CreateInboundConnections(localIp);
            // The request is sent once, and replies from any number of devices are collected
            // afterwards.
            eipComm.send(msg.ListIdentityRequest());

            // Applied before the loop; when receiveReply throws, the empty catch absorbs it and
            // the deadline is checked again.
            eipComm.SetTimeouts(1000);
            double t_timeout;
            do
            {
                try
                {
                    // Each pass reads one reply, and a reply yields at most one DeviceIdentity.
                    string stream = eipComm.receiveReply();

                    EncapsulationHeader encapsulationHeader = new EncapsulationHeader();
                    encapsulationHeader.ClearAllParameters();
                    encapsulationHeader.ParseHeader(stream);
                    // Replies carrying any other command fall through the switch and are dropped.
                    switch (encapsulationHeader.Command)
                    {
                        case EncapsulationHeader.LIST_IDENTITY:
                            {
                                UInt16 EncapsulationProtocolVersion;
                                Int16 sin_family;
                                UInt16 sin_port;
                                UInt32 sin_addr;
                                byte[] sin_zero;
                                UInt16 VendorId;
                                UInt16 DeviceType;
                                UInt16 ProductCode;
                                byte[] Revision;
                                UInt16 Status;
                                UInt32 SerialNumber;
                                string ProductName;
                                byte State;
                                UInt16 SecurityProfiles = 0;
                                byte CipSecurityState = 0;
                                byte EipSecurityState = 0;
                                byte IanaPortState = 0;
                                UInt16 SecurityProfilesConfigured = 0;
                                
                                // Every field comes from the reply through the out parameters; the
                                // security fields start at 0 before the call.
                                msg.ListIdentityResponse(stream, out EncapsulationProtocolVersion, out sin_family, out sin_port, out sin_addr, out sin_zero, out VendorId, 
                                    out DeviceType, out ProductCode, out Revision, out Status, out SerialNumber, out ProductName, out State, out SecurityProfiles,
                                    out CipSecurityState, out EipSecurityState, out IanaPortState, out SecurityProfilesConfigured);
                                // Devices are added in arrival order, and a device that answers
                                // twice appears twice.
                                replies.Add(new DeviceIdentity(EncapsulationProtocolVersion, sin_family, sin_port, sin_addr, sin_zero, VendorId, DeviceType, ProductCode,
                                    Revision, Status, SerialNumber, ProductName, State, SecurityProfiles, CipSecurityState, EipSecurityState, IanaPortState, 
                                    SecurityProfilesConfigured));
                            }
                            break;
                    }


                }
                catch (Exception)
                {
                    // Handle socket timeouts or other dubious socket exceptions
                }

                // now is fixed at entry, so the deadline is the same on every pass. With timeout
                // 3, the loop ends at the first check made at least 3 s after the start; the body
                // runs at least once even with timeout 0.
                t_timeout = now + timeout;
                now_st = DateTime.Now;
                t_now = now_st.ToUniversalTime() - new DateTime(1970, 1, 1);
            }
            while (t_timeout > t_now.TotalSeconds);

            return replies;
        }
        /// <summary>
        /// Holds one parsed ListIdentity reply in public fields that the constructor sets once.
        /// </summary>
        public class DeviceIdentity
        {
            #region Property
            public UInt16 EncapsulationProtocolVersion;
            public Int16 sin_family;
            public UInt16 sin_port;
            public UInt32 sin_addr;
            /// <summary>
            /// The sin_* fields hold the socket address block copied from the reply.
            /// </summary>
            public byte[] sin_zero;
            public UInt16 VendorId;
            public UInt16 DeviceType;
            public UInt16 ProductCode;
            public byte[] Revision;
            public UInt16 Status;
            public UInt32 SerialNumber;
            public string ProductName;
            public byte State;
            public UInt16 SecurityProfiles;
            public byte CipSecurityState;
            public byte EipSecurityState;
            public byte IanaPortState;
            public UInt16 SecurityProfilesConfigured;

            #endregion

            public DeviceIdentity(UInt16 EncapsulationProtocolVersion, Int16 sin_family, UInt16 sin_port, UInt32 sin_addr, byte[] sin_zero, UInt16 VendorId, 
                UInt16 DeviceType, UInt16 ProductCode, byte[] Revision, UInt16 Status, UInt32 SerialNumber, string ProductName, byte State, UInt16 SecurityProfiles,
                byte CipSecurityState, byte EipSecurityState, byte IanaPortState, UInt16 SecurityProfilesConfigured)
            {
                this.EncapsulationProtocolVersion = EncapsulationProtocolVersion;
                this.sin_family = sin_family;
                this.sin_port = sin_port;
                this.sin_addr = sin_addr;
                this.sin_zero = sin_zero;
                this.VendorId = VendorId;
                this.DeviceType = DeviceType;
                this.ProductCode = ProductCode;
                this.Revision = Revision;
                this.Status = Status;
                this.SerialNumber = SerialNumber;
                this.ProductName = ProductName;
                this.State = State;
                this.SecurityProfiles = SecurityProfiles;
                this.CipSecurityState = CipSecurityState;
                this.EipSecurityState = EipSecurityState;
                this.IanaPortState = IanaPortState;
                this.SecurityProfilesConfigured = SecurityProfilesConfigured;
            }


        };

        #endregion
        #region ListServices

        /// <summary>
        /// Works like DiscoverDevices, except that the request goes to remoteIp through sendTo.
        /// </summary>
        public List<DeviceService> ListServices(EipCommunication eipComm, string localIp, string remoteIp, int timeout)
        {
            List<DeviceService> replies = new List<DeviceService>();

            Messages msg = new Messages();
            string txStream = msg.ListServicesRequest();

            DateTime now_st = DateTime.Now;
            TimeSpan t_now = now_st.ToUniversalTime() - new DateTime(1970, 1, 1);
            double now = t_now.TotalSeconds;

            eipComm.CreateInboundConnections(localIp);
            // sendTo receives the serialized request string, which was built before the start time
            // was taken.
            eipComm.sendTo(txStream, remoteIp);

            eipComm.SetTimeouts(1000);
            double t_timeout;
            do
            {
                try
                {
                    string stream = eipComm.receiveReply();

                    EncapsulationHeader encapsulationHeader = new EncapsulationHeader();
                    encapsulationHeader.ClearAllParameters();
                    encapsulationHeader.ParseHeader(stream);
                    switch (encapsulationHeader.Command)
                    {
                        // Each matching reply adds one DeviceService; replies are not checked
                        // against remoteIp, so any LIST_SERVICES reply that arrives before the
                        // deadline is kept.
                        case EncapsulationHeader.LIST_SERVICES:
                            {
                                UInt16 EncapsulationProtocolVersion;
                                UInt16 CapabilityFlags;
                                string NameOfService;
                                msg.ListServicesResponse(stream, out EncapsulationProtocolVersion, out CapabilityFlags, out NameOfService);
                                replies.Add(new DeviceService(EncapsulationProtocolVersion, CapabilityFlags, NameOfService));
                            }
                            break;
                    }

                }
                catch (Exception)
                {
                    // Handle socket timeouts or other dubious socket exceptions
                }

                // Uses the same fixed deadline as DiscoverDevices: timeout seconds after the call
                // started.
                t_timeout = now + timeout;
                now_st = DateTime.Now;
                t_now = now_st.ToUniversalTime() - new DateTime(1970, 1, 1);
            }
            while (t_timeout > t_now.TotalSeconds);

            return replies;
        }

        /// <summary>
        /// Holds the protocol version, capability flags and service name from one ListServices
        /// reply.
        /// </summary>
        public class DeviceService
        {
            #region Property
            public UInt16 EncapsulationProtocolVersion;
            public UInt16 CapabilityFlags;
            public string NameOfService;
            #endregion

            public DeviceService(UInt16 EncapsulationProtocolVersion, UInt16 CapabilityFlags, string NameOfService)
            {
                this.EncapsulationProtocolVersion = EncapsulationProtocolVersion;
                this.CapabilityFlags = CapabilityFlags;
                this.NameOfService = NameOfService;
            }
        };

        #endregion

        #region ListInterfaces

        /// <summary>
        /// Returns the strings that ListInterfacesResponse produced; if no matching reply arrives
        /// before the deadline, the list is empty.
        /// </summary>
        public List<string> ListInterfaces(EipCommunication eipComm, string localIp, string remoteIp, int timeout)
        {
            List<string> replies = new List<string>();

            Messages msg = new Messages();
            string txStream = msg.ListInterfacesRequest();

            DateTime now_st = DateTime.Now;
            TimeSpan t_now = now_st.ToUniversalTime() - new DateTime(1970, 1, 1);
            double now = t_now.TotalSeconds;

            eipComm.CreateInboundConnections(localIp);
            eipComm.sendTo(txStream, remoteIp);

            eipComm.SetTimeouts(1000);
            double t_timeout;
            do
            {
                try
                {
                    string stream = eipComm.receiveReply();

                    EncapsulationHeader encapsulationHeader = new EncapsulationHeader();
                    encapsulationHeader.ClearAllParameters();
                    encapsulationHeader.ParseHeader(stream);
                    switch (encapsulationHeader.Command)
                    {
                        case EncapsulationHeader.LIST_INTERFACES:
                            {
                                // The out parameter replaces the whole list, so when several
                                // replies arrive, the result holds only what the last one parsed.
                                msg.ListInterfacesResponse(stream, out replies);
                            }
                            break;
                    }

                }
                catch (Exception)
                {
                    // Handle socket timeouts or other dubious socket exceptions
                }

                // Checks against the same fixed deadline as the other two methods, so the loop
                // keeps reading until timeout seconds after the start.
                t_timeout = now + timeout;
                now_st = DateTime.Now;
                t_now = now_st.ToUniversalTime() - new DateTime(1970, 1, 1);
            }
            while (t_timeout > t_now.TotalSeconds);

            return replies;
        }

        #endregion
    }
}
