// Stand-in for GHI's premium libraries on the board: GHI.Premium.IO.PersistentStorage (the SD
// card, mounted as the folder of its name in the working folder) and
// GHI.Premium.Hardware.RealTimeClock (keeps the time it was set to running, without touching
// this machine's clock).
using System;
using System.IO;

namespace GHI.Premium.IO
{
    public class PersistentStorage
    {
        private string deviceName;

        public PersistentStorage(string deviceName)
        {
            this.deviceName = deviceName;
        }

        public void MountFileSystem()
        {
            Directory.CreateDirectory(deviceName);
        }

        public void UnmountFileSystem()
        {
        }
    }
}

namespace GHI.Premium.Hardware
{
    public static class RealTimeClock
    {
        private static TimeSpan offset = TimeSpan.Zero;

        public static DateTime GetTime()
        {
            return DateTime.Now + offset;
        }

        public static void SetTime(DateTime time)
        {
            offset = time - DateTime.Now;
        }
    }
}
