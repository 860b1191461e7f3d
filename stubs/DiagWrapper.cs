// Stand-in for the touchpad diagnostic engine, a device library: its configuration is the
// machine's, and its run only reports progress for a configured device.
using Stubs;

namespace TouchPadDiag
{
    public class DiagWrapper
    {
        private volatile bool _cancel;

        /// <summary>
        /// One device a line: name,deviceInstanceId,bus.
        /// </summary>
        public string GetConfiguration() => Machine.Current.TouchPadDiagConfiguration;

        public void SetCancelFlag(bool cancel) => _cancel = cancel;

        /// <summary>
        /// Reports the percentage in steps up to 100, and stops early once the cancel flag is set;
        /// a device instance id that is not in the configuration is not found and not run.
        /// </summary>
        public void Run(string itemId, string testType, Action<float> onProgress)
        {
            if (!GetConfiguration().Split('\n').Any(line => line.Split(',').ElementAtOrDefault(1) == itemId))
                return;

            for (var percentage = 10; percentage <= 100 && !_cancel; percentage += 10)
            {
                Thread.Sleep(50);
                onProgress(percentage);
            }
        }
    }
}
