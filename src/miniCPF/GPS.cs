/*
 * Reads NMEA text from a GPS receiver on COM3 at 9600 baud and uses the first RMC sentence that
 * reports a fix to set the clocks. The serial DataReceived handler gathers bytes into one sentence
 * buffer, from a '$' to a line feed, and passes each complete sentence to parseNMEA. parseNMEA
 * forwards RMC sentences to parseRMC only while Program.timeSynched is false. parseRMC reads the
 * time, fix status, latitude, longitude and date from the comma fields, calls
 * CPFUtilities.synchTime, and then queues a log record built by buildRMCLogMessage. All parsing
 * state is static and is reused across these calls.
 */
using System;
using System.Text;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using GHI.Premium.IO;
using GHI.Premium.Hardware;
using System.IO.Ports;

namespace miniCPF
{
    class uBloxGPS
    {
        static bool stopGPS = false;
        static byte[] portReadBytes = new byte[10240];
        static byte[] portInByteArray = new byte[256];
        static int portInByteArrayIndex = 0;
        static int portBytesToRead = 0;
        static SerialPort GPSPort = new SerialPort("COM3",
                                                        9600, Parity.None);
        /// <summary>
        /// Holds the same Program.programLock object that SBE41 and CPFUtilities lock before
        /// enqueueing, so enqueues onto Program.MessageQueue from these classes do not interleave.
        /// </summary>
        static object uBloxLock = Program.programLock;

        static byte[] latByteArray = new byte[16];
        static int latCopyStartIndex;
        static int latCopyLength;
        static byte[] lonByteArray = new byte[16];
        static int lonCopyStartIndex;
        static int lonCopyLength;
        static byte[] RMCMessage = new byte[256];
        static int tokenCounter = 0;
        static int index = 0;

        static int hour = 1;
        static int minute = 0;
        static int second = 0;
        static int year = 0;
        static int month = 0;
        static int day = 0;
        static StringBuilder sb = new StringBuilder(256);

        public static void start()
        {
            GPSPort.Open();

            GPSPort.DiscardInBuffer();
            GPSPort.DiscardOutBuffer();

            // Input already buffered is discarded before the handler is attached, so the first
            // parse starts on fresh data.
            GPSPort.DataReceived += new SerialDataReceivedEventHandler(GPSPortDataReceived);
        }

        public static void stop()
        {
            // This only sets a flag; the port is discarded and closed at the end of the next
            // DataReceived run, not here.
            stopGPS = true;
        }

        public static void close()
        {
            GPSPort.Close();
        }

        static void GPSPortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Read all bytes, ignore all bytes until the start of a sentence ($)
            portBytesToRead = GPSPort.BytesToRead;
            // The read is capped at the 10240-byte buffer; any bytes beyond that stay in the port
            // for a later event.
            if (portBytesToRead > portReadBytes.Length)
            {
                portBytesToRead = portReadBytes.Length;
            }
            try
            {
                GPSPort.Read(portReadBytes, 0, portBytesToRead);
            }
            catch
            {
                Debug.Print("GPS Read Exception");
            }
            
            for (int i = 0; i < portBytesToRead; i++)
            {
                portInByteArray[portInByteArrayIndex] = portReadBytes[i];
 
                // Index 0 acts as a wait-for-start state: each byte overwrites slot 0 until one is
                // '$', so bytes between sentences are dropped.
                if (portInByteArrayIndex == 0)
                {
                    if (portInByteArray[0] == (byte)'$')
                    {
                        portInByteArrayIndex++;
                    }
                } else {
                    // A line feed (10) ends the sentence. The CR before it and the LF itself stay
                    // in the buffer, and the zeros left by the earlier Array.Clear follow them.
                    if (portInByteArray[portInByteArrayIndex] == 10)
                    {
                        // Form message from GPS NMEA sentences
                       parseNMEA(portInByteArray);
                       portInByteArrayIndex = 0;
                       Array.Clear(portInByteArray, 0, portInByteArray.Length);
                    } else {
                        portInByteArrayIndex++;
                        if (portInByteArrayIndex >= portInByteArray.Length)
                        {
                            // Sentence too long for the buffer; drop it and wait for the next '$'
                            portInByteArrayIndex = 0;
                            Array.Clear(portInByteArray, 0, portInByteArray.Length);
                        }
                    }
                }
            }

            if (stopGPS)
            {
                GPSPort.DiscardInBuffer();
                GPSPort.Close();
            }
        }

        static void parseNMEA(byte[] NMEAByteArray)
        {
            // Once Program.timeSynched is true, which CPFUtilities.synchTime sets, every later
            // sentence is ignored here.
            if (!Program.timeSynched)
            {
                // Checks the five ID bytes right after the '$' at index 0; any other sentence type
                // is dropped.
                if ((NMEAByteArray[1] == (byte)'G') &&
                    (NMEAByteArray[2] == (byte)'P') &&
                    (NMEAByteArray[3] == (byte)'R') &&
                    (NMEAByteArray[4] == (byte)'M') &&
                    (NMEAByteArray[5] == (byte)'C'))
                {
                    parseRMC(NMEAByteArray);
                }
            }
        }

        /// <summary>
        /// Counts commas in the first 80 bytes and reads each field from the bytes right after the
        /// comma that opens it. Example: for '$GPRMC,123519,A,4807.038,N,01131.000,E,...' the first
        /// comma gives hour 12, minute 35 and second 19, and the second comma is followed by 'A'.
        /// </summary>
        static void parseRMC(byte[] RMCByteArray)
        {
            tokenCounter = 0;

            for (int i = 0; i < 80; i++)
            {
                if (RMCByteArray[i] == (byte)',')
                {
                    tokenCounter++;
                    if (tokenCounter == 1)
                    {
                        hour = (RMCByteArray[i + 1] - 48) * 10 + 
                                (RMCByteArray[i + 2] - 48);
                        minute = (RMCByteArray[i + 3] - 48) * 10 + 
                                (RMCByteArray[i + 4] - 48);
                        second = (RMCByteArray[i + 5] - 48) * 10 +
                                (RMCByteArray[i + 6] - 48);
                    }
                    // Returning here skips the date, the clock setting and the log record, so only
                    // sentences with status 'A' can set the clocks.
                    if (tokenCounter == 2 && RMCByteArray[i + 1] != (byte)'A')
                    {
                        // No fix: the time and date fields are empty
                        return;
                    }
                    if (tokenCounter == 3)
                    {
                        latCopyStartIndex = i + 1;
                    }
                    // The fifth comma ends the hemisphere field, so the latitude copy spans the
                    // number, a comma and the hemisphere letter. In the example that is
                    // '4807.038,N', which is 10 bytes.
                    if (tokenCounter == 5)
                    {
                        latCopyLength = i - latCopyStartIndex;
                        lonCopyStartIndex = i + 1;
                    }
                    // The longitude copy likewise runs to the seventh comma, giving '01131.000,E'
                    // in the example. Both copies are capped at 15 bytes, so each 16-byte array
                    // keeps a trailing zero that buildRMCLogMessage uses as its end marker.
                    if (tokenCounter == 7)
                    {
                        lonCopyLength = i - lonCopyStartIndex;
                        if (latCopyLength > latByteArray.Length - 1)
                        {
                            latCopyLength = latByteArray.Length - 1;
                        }
                        if (lonCopyLength > lonByteArray.Length - 1)
                        {
                            lonCopyLength = lonByteArray.Length - 1;
                        }
                        Array.Clear(latByteArray, 0, latByteArray.Length);
                        Array.Copy(RMCByteArray, latCopyStartIndex, latByteArray, 0, latCopyLength);
                        Array.Clear(lonByteArray, 0, lonByteArray.Length);
                        Array.Copy(RMCByteArray, lonCopyStartIndex, lonByteArray, 0, lonCopyLength);
                    }
                    if (tokenCounter == 9)
                    {
                        day = (RMCByteArray[i + 1] - 48) * 10 +
                                (RMCByteArray[i + 2] - 48);
                        month = (RMCByteArray[i + 3] - 48) * 10 +
                                (RMCByteArray[i + 4] - 48);
                        // The date field is ddmmyy, and the year is always taken as 2000 plus its
                        // two digits.
                        year = 2000 + (RMCByteArray[i + 5] - 48) * 10 +
                                (RMCByteArray[i + 6] - 48);

                        // The date is the ninth field, so by this point the time fields have
                        // already been read.
                        CPFUtilities.synchTime(year, month, day, hour, minute, second);
                    }
                }
            }

            lock (uBloxLock)
            {
                Program.MessageQueue.Enqueue(buildRMCLogMessage());
            }
        }

        /// <summary>
        /// Starts from the array returned by Logger.getNewLogArrayHeader, which replaces
        /// RMCMessage, and places the coordinate text after the header's first zero byte.
        /// </summary>
        static byte[] buildRMCLogMessage()
        {
            Array.Clear(RMCMessage, 0, RMCMessage.Length);
            RMCMessage = Logger.getNewLogArrayHeader(Encoding.UTF8.GetBytes("RMC message for Time Synch"));
            sb.Clear();
            sb.Append(Encoding.UTF8.GetChars(RMCMessage));
            Debug.Print(sb.ToString());

            tokenCounter = 0;
            index = Array.IndexOf(RMCMessage, (byte)0);

            // tokenCounter equals the loop index, so the loop mostly just advances index. Latitude
            // lands 15 bytes past the header's first zero, together with its own terminating zero.
            // Longitude starts one byte after that zero.
            for (int i = 0; i < 16; i++)
            {
                index++;
                if (tokenCounter == 14)
                {
                    Array.Copy(latByteArray, 0, RMCMessage, index, Array.IndexOf(latByteArray, (byte)0) + 1);
                    sb.Clear();
                    sb.Append(Encoding.UTF8.GetChars(RMCMessage));
                    Debug.Print(sb.ToString());
                    index += Array.IndexOf(latByteArray, (byte)0);
                }
                if (tokenCounter == 15)
                {
                    Array.Copy(lonByteArray, 0, RMCMessage, index, Array.IndexOf(lonByteArray, (byte)0) + 1);
                    sb.Clear();
                    sb.Append(Encoding.UTF8.GetChars(RMCMessage));
                    Debug.Print(sb.ToString());
                    index = Array.IndexOf(lonByteArray, (byte)0);
                }
                tokenCounter++;
            }

            return RMCMessage;
        }
    }
}
