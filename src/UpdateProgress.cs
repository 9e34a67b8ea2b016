/*
 * One progress report from an update run; Program prints only the phase, percent and file counts.
 */
namespace AlraTec
{
    internal sealed class UpdateProgress
    {
        public string Phase;
        public int Percent;
        public int FilesDone;
        public int FilesTotal;
        public long BytesDone;
        public long BytesTotal;
        public string CurrentFile;
        public double BytesPerSecond;
    }
}
