/*
 * Sets the system clock and the real-time clock from given date and time values, and measures
 * elapsed time for debug output. synchTime logs both clocks to Program.MessageQueue before and
 * after setting them, then sets Program.timeSynched, which stops uBloxGPS from parsing further RMC
 * sentences. tick and tock share one static start time, so calls must alternate and only one
 * interval can be timed at a time.
 */
using System;
using System.Text;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using GHI.Premium.Hardware;

namespace miniCPF
{
    class CPFUtilities
    {
        static object utilLock = Program.programLock;

        static DateTime synchDateTime;

        public static void synchTime(int year, int month, int day,
                                            int hour, int minute, int second)

        {
            // The DateTime constructor throws on out-of-range values before any clock or flag is
            // changed, so timeSynched stays false.
            synchDateTime = new DateTime(year, month, day, hour, minute, second);

            lock (utilLock)
            {
                Program.MessageQueue.Enqueue(
                    Logger.getNewLogArrayHeader(Encoding.UTF8.GetBytes("Before synchTime DateTime.Now = "
                    + DateTime.Now.ToString()))
                    );
            }
            lock (utilLock)
            {
                Program.MessageQueue.Enqueue(
                    Logger.getNewLogArrayHeader(Encoding.UTF8.GetBytes("Before synchTime RTC.Now = "
                    + RealTimeClock.GetTime().ToString()))
                    );
            }

            // Both the system time and the real-time clock are set to the same value, between the
            // before and after log entries.
            Utility.SetLocalTime(synchDateTime);
            RealTimeClock.SetTime(synchDateTime);

            lock (utilLock)
            {
                Program.MessageQueue.Enqueue(
                    Logger.getNewLogArrayHeader(Encoding.UTF8.GetBytes("After synchTime DateTime.Now = "
                    + DateTime.Now.ToString()))
                    );
            }
            lock (utilLock)
            {
                Program.MessageQueue.Enqueue(
                    Logger.getNewLogArrayHeader(Encoding.UTF8.GetBytes("After synchTime RTC.Now = "
                    + RealTimeClock.GetTime().ToString()))
                    );
            }

            // Set last, after both clocks have been written and logged.
            Program.timeSynched = true;
        }

        static DateTime tickStartTime;
        static DateTime tockEndTime;
        static TimeSpan timeDiff;

        static long elapsedMilliseconds;
        static StringBuilder sb = new StringBuilder(256);

        public static void tick()
        {
            tickStartTime = DateTime.Now;
        }

        public static void tock()
        {
            tockEndTime = DateTime.Now;
            timeDiff = tockEndTime - tickStartTime;
            // Example: 1 minute 2.5 seconds gives 60000 + 2000 + 500 = 62500 ms.
            elapsedMilliseconds = timeDiff.Days * 24 * 3600 * 1000 +
                                            timeDiff.Hours * 3600 * 1000 +
                                            timeDiff.Minutes * 60 * 1000 +
                                            timeDiff.Seconds * 1000 +
                                            timeDiff.Milliseconds;

            sb.Clear();
            sb.Append("Elapsed time (mSec) = ");
            sb.Append(elapsedMilliseconds.ToString());
            Debug.Print(sb.ToString());
        }
    }
}
