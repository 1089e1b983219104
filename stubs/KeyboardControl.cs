// Stand-in for the keyboard device's access layer, which this project can't have: a keyboard whose
// backlight statuses are 0, 1 and 2 (off, low, high) and whose level, the highest status, is 2. It
// starts off. The state belongs to the process, as a device's would, not to one instance.
using System.Threading;

namespace Keyboard_Core
{
    public class KeyboardControl
    {
        private const int MaxLevel = 2;
        // ErrorCodeType.NotSupported of the keyboard contract.
        private const uint NotSupported = 1;
        private const string StatusChangedEventName = "Selnotra_Backlight_StatusChanged";

        private static readonly object StateLock = new object();
        private static int _status;
        private static int _runningMonitors;

        public uint GetKeyboardBackLightLevel(ref int level)
        {
            level = MaxLevel;
            return 0;
        }

        public uint GetKeyboardBackLightStatus(ref int status)
        {
            lock (StateLock)
            {
                status = _status;
            }
            return 0;
        }

        /// <summary>
        /// Stores a status from 0 to MaxLevel. While a monitor runs, a change sets the named event.
        /// </summary>
        public uint SetKeyboardBackLightStatus(int status)
        {
            if (status < 0 || status > MaxLevel)
                return NotSupported;

            lock (StateLock)
            {
                bool changed = status != _status;
                _status = status;
                if (changed && _runningMonitors > 0)
                {
                    using (var statusChanged = new EventWaitHandle(false, EventResetMode.AutoReset, StatusChangedEventName))
                    {
                        statusChanged.Set();
                    }
                }
            }
            return 0;
        }

        public void StartBackgroundMonitor()
        {
            lock (StateLock)
            {
                _runningMonitors++;
            }
        }

        public void StopBackgroundMonitor()
        {
            lock (StateLock)
            {
                _runningMonitors--;
            }
        }
    }
}
