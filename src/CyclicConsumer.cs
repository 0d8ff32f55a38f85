/*
 * Runs a background thread that keeps calling a supplied receive function and passes each
 * non-empty string it returns to a message handler. By default, that handler stores a copy of the
 * string in data and restarts an optional inactivity timer. getDataItem later parses the stored
 * packet and returns its class-1 transport item without the leading two bytes. The timer sets a
 * flag when no data arrives within its interval. Join clears fRun, waits up to two seconds for the
 * thread and then throws if that flag was set. The thread starts inside the constructor, so
 * receiveFunc must be callable before construction returns.
 */
using System;
using System.Threading;
using System.Runtime;
using System.Linq;

using System.Timers;
using System.Runtime.CompilerServices;

namespace LibEtherNetIPV2
{
    public class CyclicConsumer : IDisposable
    {
        /// <summary>
        /// Held as Object and invoked through a dynamic cast in ThreadEntry; the constructors only
        /// ever store a ReceiveFuncDelegate here.
        /// </summary>
        private Object receiveFunc = null;
        // and log file (optionally, may be null)
        private FileLogging logFile = null;

        // thread name
        private string threadName = null;

        // do run(set it false to break communication thread)
        private bool fRun = true;

        /// <summary>
        /// If the constructor gets null, pushReceivedDataFunc is used instead. SetCallback can
        /// later replace it, even with null, and the loop then drops received data.
        /// </summary>
        private HandleMessageDelegate pushReceivedDataCallback = null;

        // communication thread
        private Thread listener = null;

// ===================================
        // array of received data
        public string data = string.Empty;

        public string getData()
        {
            // Gives the caller its own snapshot, because the receive thread may replace data at
            // any time.
            return string.Copy(data);
        }

        public string getDataItem()
        {
            string dataTmp = getData();

            string dataItem = "";

            var cpf = new CommonPacketFormat();
            // When parsing fails, the method returns the empty string set above.
            if (cpf.Parse(dataTmp) == true)
            {
				dataItem = cpf.GetDataByItemType(CpfItem.Transport_Type_Class_1);

				// GetDataByItemType returning null means no class-1 item exists, and the method
				// then returns null.
				if (dataItem != null)
                {
					// The unpacked value is discarded; only the advance of the ref string matters,
					// so a six-character item comes back as its last four characters.
					Serialize.unpack_uint(ref dataItem);
				}
            }

            return dataItem;
        }


//==================================

        private System.Timers.Timer timer = null;
        /// <summary>
        /// Written from the timer's thread and read by Join; only StartInactivityTimer clears it.
        /// </summary>
        bool fTimeoutOccurred = false;

        // timeout event
        private void InactivityTimerElapsed(Object sender, ElapsedEventArgs args)
        {
            System.Console.WriteLine("!!!!!!!!!!!timeout!!!!!!!" + threadName);
            // Stopping here makes the timeout fire once; it stays silent until
            // StartInactivityTimer runs again.
            timer.Stop();
            fTimeoutOccurred = true;
        }

        public void StartInactivityTimer(UInt32 ulMsec)
        {
            // Any running timer is disposed first, so a restart never leaves two timers raising
            // the event.
            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
                timer = null;
            }

            fTimeoutOccurred = false;
            timer = new System.Timers.Timer(ulMsec);
            timer.Elapsed += InactivityTimerElapsed;
            timer.Start();
        }

        public void StopInactivityTimer()
        {
            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
                timer = null;
            }
        }

        public void ReloadInactivityTimer()
        {
            // Stop followed by Start restarts the interval count. Without a timer this does
            // nothing, so pushReceivedDataFunc also works when no timer was started.
            if (timer != null)
            {
                timer.Stop();
                timer.Start();
            }
        }

//==================================

        public void pushReceivedDataFunc(string data)
        {
            ReloadInactivityTimer();

            this.data = string.Copy(data);
        }

//==================================

        public CyclicConsumer(ReceiveFuncDelegate receiveFunc, FileLogging logFile, string threadName,
                                HandleMessageDelegate pushReceivedDataCallback)
        {
            // copy communication function
            this.receiveFunc = receiveFunc;
            // and log file
            this.logFile = logFile;
            // and name
            this.threadName = threadName;

            if (pushReceivedDataCallback != null)
            {
                this.pushReceivedDataCallback = pushReceivedDataCallback;
            }
            else
            {
                this.pushReceivedDataCallback = pushReceivedDataFunc;
            }

            // start communication thread
            listener = new Thread(ThreadEntry);

            // The thread starts before the constructor returns; as a background thread it does not
            // keep the process alive.
            listener.Priority = ThreadPriority.Highest;

            // set it as background
            listener.IsBackground = true;
            listener.Start();
        }

		public CyclicConsumer(ReceiveFuncDelegate receiveFunc, string threadName,
                                HandleMessageDelegate handler)
                                    : this(receiveFunc, null, threadName, handler)
        {
        }


        // call to shutdown receiving thread
        public void Join()
        {
            // set flag to 0
            fRun = false;

            // and wait for two seconds maximum for thread to shutdown
            if (listener.Join(2000) == false)
            {
                System.Console.WriteLine("failed to join consumer");
            }

            // A timeout is reported only here, after the thread has been asked to stop, and it
            // throws even if the join succeeded.
            if (fTimeoutOccurred == true)
            {
                throw new Exception("Receive timeout in listener thread " + threadName);
            }
        }

        public void Dispose()
        {
            // Once Join has cleared fRun, Dispose does nothing more; otherwise it may throw what
            // Join throws.
            if (fRun == true)
            {
                Join();
            }
        }

        public delegate string ReceiveFuncDelegate();
        public delegate void HandleMessageDelegate(string msg);

        public void SetCallback( HandleMessageDelegate pushReceivedDataCallback )
        {
            this.pushReceivedDataCallback = pushReceivedDataCallback;
        }

        // thread entry
        public void ThreadEntry()
        {
            if (logFile != null)
            {
                logFile.LogString("Thread \"" + threadName + "\" starts");
            }

            while (fRun == true)
            {
                try
                {
                    // Read datagram
                    string receivedBytes = ((dynamic)receiveFunc)();

                    // check if anything has been received
                    if (receivedBytes != string.Empty)
                    {
                        // and call handler
                        if (pushReceivedDataCallback != null)
                            pushReceivedDataCallback(receivedBytes);
                    }
                }
                catch (ThreadAbortException)
                {
                    System.Console.WriteLine("Aborting");
                    // set flad to 0 (this is needed when aborting, because in other case we will receive exception again)
                    fRun = false;
                    // and just ignore this
                }
                catch (Exception e)
                {
                    // Any other exception is logged and the loop goes on, so a failing receive
                    // function is simply called again.
                    if (logFile != null)
                    {
                        logFile.LogString("Exception in thread \"" + threadName + "\":" + Environment.NewLine + e.ToString());
                    }
                }
            }

            if (logFile != null)
            {
                logFile.LogString("Thread \"" + threadName + "\" exits");
            }
        }
    }
}
