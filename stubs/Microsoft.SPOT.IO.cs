// Stand-in for the board's Microsoft.SPOT.IO.VolumeInfo: a volume is the folder of that name in
// the working folder (the SD card is the folder SD); its sizes are those of the real disk.
using System.IO;

namespace Microsoft.SPOT.IO
{
    public class VolumeInfo
    {
        public readonly string RootDirectory;

        public VolumeInfo(string volumeName)
        {
            RootDirectory = volumeName;
        }

        public long TotalSize
        {
            get { return new DriveInfo(Path.GetFullPath(RootDirectory)).TotalSize; }
        }

        public long TotalFreeSpace
        {
            get { return new DriveInfo(Path.GetFullPath(RootDirectory)).TotalFreeSpace; }
        }
    }
}
