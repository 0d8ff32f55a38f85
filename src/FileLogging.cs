/*
 * Writes timestamped ASCII lines to a log file created at construction, flushing after each line.
 * A byte count kept under fileLock decides when the file is emptied and restarted. A failure in
 * construction or in a write shows a message box and sets fileStream to null, after which
 * LogString returns at once. Close also nulls the stream, without a message.
 */
using System;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;

namespace LibEtherNetIPV2
{
    public class FileLogging
    {
        private string filename = String.Empty;

        private FileStream fileStream;

        /// <summary>
        /// Writers lock this rather than fileStream, which truncation replaces.
        /// </summary>
        private readonly object fileLock = new object();

        /// <summary>
        /// 20 × 1024 × 1024 bytes.
        /// </summary>
        private const int MAX_LOGFILE_SIZE = 20971520;

        /// <summary>
        /// Bytes written since the file was created or last truncated; checked against
        /// MAX_LOGFILE_SIZE instead of asking the file for its length.
        /// </summary>
        private int currentIndex;

        /// <summary>
        /// Flushes first so that the opened file shows every logged line; Process.Start with a file
        /// name hands it to the program associated with that file type.
        /// </summary>
        public void OpenFile()
        {
            if (fileStream != null)
            {
                fileStream.Flush();
                Process.Start(fileStream.Name);
            }
        }

        public FileLogging(string filename)
        {
            try
            {
                this.filename = filename;

                currentIndex = 0;

                // FileMode.Create overwrites an existing file of the same name.
                fileStream = new FileStream(filename, FileMode.Create, FileAccess.Write);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to initialize file logging, logging will be disabled ... " + Environment.NewLine + ex.ToString());
                fileStream = null;
            }
        }

        public void LogString(string line)
        {
            if (fileStream == null) return;

            try
            {
                lock (fileLock)
                {
                    // FFF drops trailing zeros, so 12:30:05.100 prints as 12:30:05.1.
                    String tstmp = DateTime.Now.ToString("HH:mm:ss.FFF");
                    String newline = tstmp + ": " + line + Environment.NewLine;
                    Byte[] info = Encoding.ASCII.GetBytes(newline);
                    Byte[] newlineb = Encoding.ASCII.GetBytes(Environment.NewLine);

                    // Sanity: check logfile size ...
                    if ((currentIndex + info.Length) >= MAX_LOGFILE_SIZE)
                    {
                        // Example: at 20971500 bytes a 30-byte line makes 20971530, which reaches
                        // the limit, so the file is emptied and this line starts it, leaving
                        // currentIndex at 30.
                        fileStream.Close();
                        fileStream = new FileStream(filename, FileMode.Truncate, FileAccess.Write);
                        currentIndex = 0;
                    }

                    fileStream.Write(info, 0, info.Length);
                    fileStream.Flush();

                    currentIndex += info.Length;
                }
            }
            catch (Exception ex)
            {
                // The failed stream is closed so its handle is released; closing may fail as well.
                try { fileStream.Close(); } catch (Exception) { }
                MessageBox.Show("Unexpected exception writing to logfile: logging will be disabled ... " + Environment.NewLine + ex.ToString());
                fileStream = null;
            }
        }

        public void Close()
        {
            if (fileStream != null) fileStream.Close();
            fileStream = null;
        }
    }
}
