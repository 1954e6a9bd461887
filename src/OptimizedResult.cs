/*
 * Carries one file's outcome from a worker to the UI: its row index, plus its new size, byte delta
 * and status as text ready for the list cells.
 */
namespace FLAC_Optimizer
{
    internal class OptimizedResult
    {
        public string tempsize;
        public string delta;
        public string state;
        public int index;

        public OptimizedResult(int index, string tempsize, string delta, string state)
        {
            this.index = index;
            this.tempsize = tempsize;
            this.delta = delta;
            this.state = state;
        }
    }
}
