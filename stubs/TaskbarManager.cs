// Stand-in for the Windows taskbar (Microsoft.WindowsAPICodePack.Taskbar): no package of it is served here and
// the taskbar is Windows' own. It writes each call to standard output so that a run shows what the taskbar was given.
using System;

namespace Microsoft.WindowsAPICodePack.Taskbar
{
    public enum TaskbarProgressBarState
    {
        NoProgress,
        Normal
    }

    public class TaskbarManager
    {
        public static TaskbarManager Instance { get; } = new TaskbarManager();

        public void SetProgressState(TaskbarProgressBarState state)
        {
            Console.WriteLine("taskbar: " + state);
        }

        public void SetProgressValue(int currentValue, int maximumValue)
        {
            Console.WriteLine("taskbar: " + currentValue + "/" + maximumValue);
        }
    }
}
