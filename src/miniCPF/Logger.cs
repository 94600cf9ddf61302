/*
 * Records timestamped, tab-separated rows to a file on the SD card. init mounts the card, opens a
 * file named from the current local time, and writes comment rows with the file name and volume
 * sizes. write builds each row from the date, the time, the current mission state name and sixteen
 * columns chosen by ColumnNums. It writes the row as UTF-8 with a line feed and flushes. close
 * comes before unMount. write takes no lock and uses shared static buffers, so concurrent callers
 * must serialize it, as init does with loggerLock.
 */
using System;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using Microsoft.SPOT.IO;
using System.IO;
using GHI.Premium.IO;
using System.Text;

namespace miniCPF
{
    class Logger
    {
        #region "Variables/objects"

        // For mounting sd volumes
        static PersistentStorage sdCard = new PersistentStorage("SD");
        static VolumeInfo sdVol;

        // For logging to the sd card
        static FileStream logFile;

        // For creating log file names
        private static StringBuilder fileName = new StringBuilder(256);
        private static DateTime timeNow;

        // Used locally in methods
        private static StringBuilder tempSB = new StringBuilder(256);
        private static StringBuilder writeSB = new StringBuilder(256);

        // Used to pass messages back to Program.Main
        private static byte[] tempQueueArray = new byte[256];

        // Lock for client threads
        private static object loggerLock = new object();

        // Used to write a StringBuilder to FileStream
        private static byte[] writeArray = new byte[256];
        private static byte[] writeBytes;
        #endregion

        // enumerator to make writing/reading easier. Interface doesn't change if the queue header changes
        public enum ColumnNums
        {
            /// <summary>
            /// Member order sets the column order in every row; lastColumn only bounds the loop and
            /// gets no column.
            /// </summary>
            comment,            // 0
            pressure,           // 1
            velocitySetpoint,   // 2
            platformVelocity,   // 3
            bellowsPosition,    // 4
            y1,                 // 5
            y2,                 // 6
            v,                  // 7
            u,                  // 8
            uCPS,               // 9
            batteryVoltage,     // 10
            batteryCurrent,     // 11
            current12V,         // 12
            current33V,         // 13
            lat,                // 14
            lon,                // 15
            lastColumn,         // 16
        }
        private static char token = '\t';
        private static int numValues = 0;

        #region "init,write,unmount" 
        public static void init()
        {
            sdCard.MountFileSystem();
            sdVol = new VolumeInfo("SD");

            // Initialize logging

            timeNow = DateTime.Now;
            // The name has no zero padding and no extension. Each field is its plain number, with
            // hours in 24-hour form, "-" between fields and "T" between date and time.
            fileName.Clear();
            fileName.Append(sdVol.RootDirectory);
            fileName.Append(@"\");
            fileName.Append(timeNow.Year.ToString());
            fileName.Append("-");
            fileName.Append(timeNow.Month.ToString());
            fileName.Append("-");
            fileName.Append(timeNow.Day.ToString());
            fileName.Append("T");
            fileName.Append(timeNow.Hour.ToString());
            fileName.Append("-");
            fileName.Append(timeNow.Minute.ToString());
            fileName.Append("-");
            fileName.Append(timeNow.Second.ToString());
            logFile = new FileStream(fileName.ToString(), FileMode.OpenOrCreate, FileAccess.Write);


            // Write file name to itself
            tempSB.Clear();
            tempSB.Append("File Name = ");
            tempSB.Append(fileName.ToString());
            lock (loggerLock) { write(ColumnNums.comment, tempSB); }

            // Clear StringBuffer and reuse
            tempSB.Clear();
            tempSB.Append("Volume Total Size:     ");
            tempSB.Append(sdVol.TotalSize.ToString());
            lock (loggerLock) { write(ColumnNums.comment, tempSB); }

            tempSB.Clear();
            tempSB.Append("Volume Free Space:     ");
            tempSB.Append(sdVol.TotalFreeSpace.ToString()); 
            lock (loggerLock) { write(ColumnNums.comment, tempSB); }
        }

        /// <summary>
        /// Takes alternating ColumnNums and value pairs, and each key must be a boxed ColumnNums.
        /// Comment values are written with ToString; all other values must be boxed doubles and are
        /// printed with six decimals. A trailing unpaired value is ignored, and if a column appears
        /// twice the first pair wins.
        /// </summary>
        public static void write(params object[] values)
        {
            timeNow = DateTime.Now;
            numValues = values.Length;
           
            writeSB.Clear();
            writeSB.Append(timeNow.ToString("MMM dd, yyyy"));
            writeSB.Append(token);
            writeSB.Append(timeNow.ToString("HH:mm:ss.fff"));
            writeSB.Append(token);
            // Program.stateName is indexed by the current state, so it must be filled before the
            // first write.
            writeSB.Append(Encoding.UTF8.GetChars(Program.stateName[(int)Program.CPFState]));
            writeSB.Append(token);

            // Fill in with blanks for missing data
            for (ColumnNums i = ColumnNums.comment; i < ColumnNums.lastColumn ; i++)
            {
                // Example: write(ColumnNums.pressure, 12.5) gives an empty comment, then
                // 12.500000, then fourteen empty columns, each followed by a tab.
                for (int j = 0; j < numValues - 1; j += 2)  
                {
                    if ((ColumnNums)values[j] == i)
                    {
                        if (i == ColumnNums.comment) writeSB.Append( values[j+1].ToString());
                        else writeSB.Append(((double)values[j+1]).ToString("f6"));
                        break;
                    }
                }
                writeSB.Append(token);
            }

            // By here the message is built
            writeBytes = Encoding.UTF8.GetBytes(writeSB.ToString());
            // writeArray only grows, so it always fits the longest row seen so far.
            if (writeBytes.Length > writeArray.Length) writeArray = new byte[writeBytes.Length];
            Array.Clear(writeArray, 0, writeArray.Length);
            Array.Copy(writeBytes, writeArray, writeBytes.Length);
            // Writes up to the first zero byte, which marks the end of the text when the row is
            // shorter than writeArray. A row that fills the array exactly has no zero and is
            // written whole.
            if (Array.IndexOf(writeArray, (byte)0x00) > 0)
                logFile.Write(writeArray, 0, Array.IndexOf(writeArray, (byte)0x00));
            else
                logFile.Write(writeArray, 0, writeArray.Length);
            logFile.WriteByte(0x0A);
            // Flushing every row sends each row to the card as it is written rather than at close.
            logFile.Flush();



            // DEBUG
            Debug.Print(writeSB.ToString());
            
        }

        private static void printVolInfo()
        {
            tempSB.Clear();
            tempSB.Append("Volume Total Size:     ");
            tempSB.Append(sdVol.TotalSize.ToString());
            lock (loggerLock) { write(ColumnNums.comment, tempSB); }

            tempSB.Clear();
            tempSB.Append("Volume Free Space:     ");
            tempSB.Append(sdVol.TotalFreeSpace.ToString());
            lock (loggerLock) { write(ColumnNums.comment, tempSB); }
        }

        // Exit locations
        public static void close()
        {
            logFile.Close();
        }

        public static void unMount()
        {
            sdCard.UnmountFileSystem();
        }

        // Convenience
        public static byte[] getNewLogArrayHeader(byte[] comment)
        {
            // Returns the one shared 256-byte buffer, so each call overwrites what the previous
            // call returned. The comment is copied to its start and the rest is zero; a comment
            // longer than 256 bytes makes Array.Copy throw.
            Array.Clear(tempQueueArray, 0, tempQueueArray.Length);
            Array.Copy(comment, tempQueueArray, comment.Length);
            return tempQueueArray;
        }
        #endregion
    }
}
