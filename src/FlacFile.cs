/*
 * Holds one queued file's list row index, size recorded when added, and full path for a run.
 */
namespace FLAC_Optimizer
{
    internal class FlacFile
    {
        public int index;
        public long orgsize;
        public string path;

        public FlacFile(int index, long orgsize, string path)
        {
            this.index = index;
            this.orgsize = orgsize;
            this.path = path;
        }
    }
}
