/*
 * Sends a packet to one target at a fixed interval from a dedicated background thread. The
 * constructor stores the settings, falls back to buildMsgFunc and sendIO when no callbacks are
 * given, and starts the thread immediately. The thread then creates the timer and event, and each
 * timer tick releases one build-and-send pass. While the thread runs, callers change the outgoing
 * packet through setData, SetRunIdle, IncrementSeqCnt, SuspendProduction and SetPacketInterval,
 * which only write fields the thread reads on its next pass. Dispose clears fRun and waits for the
 * thread to leave its loop.
 */
namespace LibEtherNetIPV2
{
    using System;
    using System.Net;
    using System.Text;
    using System.Threading;
    using System.Diagnostics;

    public class CyclicProducer : IDisposable
    {
        public delegate string BuildMessageDelegate();
        public delegate void SendFuncDelegate(string data, string host, int port);

        /// <summary>
        /// Holds either the caller's SendFuncDelegate or one wrapping sendIO, and is called with
        /// the built message, the target IP and the port.
        /// </summary>
        dynamic sendFunc = null;
        FileLogging logFile = null;
        string threadName = null;
        /// <summary>
        /// Built once in the constructor; sendIO sends to this endpoint rather than to the host and
        /// port arguments it receives.
        /// </summary>
        IPEndPoint targetAddress;

        // Stuff to be configurable
        bool fRun = true;
        bool fSuspend = false;
        Thread sender = null;
        int packet_interval = 0;
        Timer productionTimer;
        // Target of produce
        string sTargetip = null;
        int port = 0;
        BuildMessageDelegate getSendDataCallback = null;
        EipCommunication eipComm;


        // Properties needed for building the packet
        uint connIdOT = 0;
        StringBuilder sb;
        /// <summary>
        /// Written into the sequenced address item; it increments on every packet buildMsgFunc
        /// builds and wraps after uint.MaxValue.
        /// </summary>
        uint seqNo = 0;
        bool fGenRunIdle = false;
        bool fRunIdleSet = false;

        public void SetRunIdle(bool fRunIdleSet)
        {
            this.fRunIdleSet = fRunIdleSet;
        }

        bool fGenSeqCnt = false;
        ushort seqCnt = 0;
        /// <summary>
        /// Returns the value from before the increment, so the next packet carries the new value;
        /// ushort arithmetic wraps 65535 to 0.
        /// </summary>
        public ushort IncrementSeqCnt()
        {
            return this.seqCnt++;
        }
        string data = string.Empty;
        public void setData(string data)
        {
            // The producer thread reads this field on each pass, so new data goes out with the
            // next packet that buildMsgFunc builds.
            this.data = string.Copy(data);
        }

        AutoResetEvent autoEvent;

        public CyclicProducer(EipCommunication eipComm, SendFuncDelegate sendFunc, FileLogging logFile, string threadName, 
            BuildMessageDelegate getSendDataCallback, int packet_interval, string targetIp, int port, uint connIdOT,
            bool fGenRunIdle, bool fGenSeqCnt)
        {
            this.eipComm          = eipComm;
            this.connIdOT        = connIdOT;
            this.fGenRunIdle     = fGenRunIdle;
            this.fGenSeqCnt      = fGenSeqCnt;
            if (sendFunc != null)
                this.sendFunc = sendFunc;
            else
                this.sendFunc = new SendFuncDelegate(this.sendIO);

            this.logFile = logFile;
            this.threadName = threadName;
            this.packet_interval = packet_interval;
           
            if (getSendDataCallback != null)
                this.getSendDataCallback = getSendDataCallback;
            else
                this.getSendDataCallback = new BuildMessageDelegate(this.buildMsgFunc);

            sTargetip = targetIp;
            this.port = port;

            // IPAddress.Parse throws for an invalid address, which ends the constructor before the
            // thread is started.
            this.targetAddress = new System.Net.IPEndPoint(IPAddress.Parse(targetIp), port);
            
            sb = new StringBuilder("", 512);
            sender = new Thread(this.ThreadEntry);
            sender.Priority = ThreadPriority.Highest;
            // Running as a background thread, it does not keep the process alive by itself.
            sender.IsBackground = true;
            sender.Start();
        }
        
        /// <summary>
        /// Builds two CPF items: a sequenced address item made of connIdOT plus seqNo, then a
        /// connected data item made of the optional seqCnt, the optional run/idle header and data.
        /// For example, with both options on and 10 chars of data, the second item's length is 2 +
        /// 4 + 10 = 16.
        /// </summary>
        public string buildMsgFunc()
        {
            CommonPacketFormat sendDataCPF = new CommonPacketFormat();
            sendDataCPF.ClearAllParameters();

            // sb is shared across calls and reused for both items, so it is cleared before each
            // one.
            sb.Clear();

            // Sequence number is built start 2.0
            sb.Append(Serialize.pack_udint(connIdOT));
            sb.Append(Serialize.pack_udint(seqNo));
            seqNo++;

            // Add item to packet  Sequenced address item(8 bytes)
            sendDataCPF.AddItem(0x8002, (ushort)sb.Length, sb.ToString());

            // Add connected data item
            sb.Clear();

            if (fGenSeqCnt)
            {
                // seqCnt only changes through IncrementSeqCnt, never by building a packet.
                sb.Append(Serialize.pack_uint(seqCnt));
            }

            // Produce controller type990 has the concept of Run/Idle messages. So when we have it, we
            // are required to generate it in the header of the data message.
            // setting zero indicates "running"
            if (fGenRunIdle)
            {
                uint runIdle = 0;   
                if (fRunIdleSet)
                {
                    // SetRunIdle(true) places 1 in the header, and false leaves 0.
                    runIdle = 1;
                }
                sb.Append(Serialize.pack_udint(runIdle)); // Pack "Run" "Idle" in RunIdle32 header
            }

            sb.Append(this.data);

            // Connected data item(2 + length bytes)
            sendDataCPF.AddItem(CpfItem.Transport_Type_Class_1, (ushort)sb.Length, sb.ToString());

            // Create request to send
            return sendDataCPF.serialize();
        }

        /// <summary>
        /// The sTargetIp and port parameters are not used; the endpoint fixed in the constructor is
        /// used instead.
        /// </summary>
        public void sendIO(string data, string sTargetIp, int port)
        {
            byte[] stream = Serialize.stringToByteArray(data);

            Debug.Assert(eipComm != null);
            eipComm.sendIoData(stream, targetAddress);
        }

        public void Dispose()
        {
            // The loop only tests fRun after WaitOne returns, so the thread leaves at the next
            // timer tick. With an interval above the 1000 ms join limit, the join can time out and
            // the message is printed.
            this.fRun = false;

            if (this.sender.Join(1000))
            {
            }
            else
            {
                Console.WriteLine("failed to join producer");
            }
        }

        public void SetPacketInterval(int packet_interval)
        {
            this.packet_interval = packet_interval;
            // The timer is created on the producer thread, so it can still be null right after
            // construction; in that case the stored interval is used when ThreadEntry creates the
            // timer.
            productionTimer?.Change(packet_interval, packet_interval);
        }

        public void SuspendProduction(bool fSuspend)
        {
            // While suspended, the loop neither waits on the event nor sends. The timer keeps
            // setting the event, and because an AutoResetEvent holds only one signal, resuming
            // sends at most one packet at once before the regular ticks resume.
            this.fSuspend = fSuspend;
        }

        public void ProductionTimerElapsed(Object stateInfo)
        {
            // The event arrives as the timer's state object, so the callback does not depend on
            // the field having been assigned yet.
            AutoResetEvent autoEvent = (AutoResetEvent)stateInfo;
            autoEvent.Set();

        }

        public void ThreadEntry()
        {
            if (this.logFile != null)
            {
                this.logFile.LogString("Thread \"" + this.threadName + "\" starts");
            }

            autoEvent = new AutoResetEvent(false);
            // Due time and period are both packet_interval, so the first packet goes out one
            // interval after the thread starts.
            productionTimer = new Timer(ProductionTimerElapsed, autoEvent, packet_interval, packet_interval);


            while (this.fRun)
            {
                try
                {
                    if (!fSuspend)
                    {
                        // Wait for the production timer, then send one packet
                        autoEvent.WaitOne(); // this is triggered by the timer
                        string message = this.getSendDataCallback();

                        sendFunc(message, sTargetip, port);
                    }
                }
                catch (ThreadAbortException)
                {
                    // Ends the loop so that the timer is disposed and the exit is logged.
                    this.fRun = false;
                }
                catch (System.Exception exc)
                {
                    // Any other exception from building or sending is logged, and the loop waits
                    // for the next tick.
                    if (this.logFile != null)
                    {
                        this.logFile.LogString("Exception in thread \"" + this.threadName + "\":" + Environment.NewLine + exc.ToString());
                    }

                    // Just keep going ...
                }
            }


            // Disposed here on the producer thread once the loop has ended.
            productionTimer.Dispose();
            

            Console.WriteLine("Sender " + threadName + " exits");

            if (this.logFile != null)
            {
                this.logFile.LogString("Thread \"" + this.threadName + "\" exits");
            }
        }
    }
}
