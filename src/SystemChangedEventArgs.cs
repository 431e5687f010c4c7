/*
 * Event arguments reporting which system change is happening (shutdown, reboot or reboot into
 * recovery), with a matching handler delegate.
 */
using System;

namespace utilities
{
    public delegate void SystemChangedEventHandler(SystemChangedEventArgs e);

    public class SystemChangedEventArgs : EventArgs
    {
        public enum SystemStatus
        {
            /// <summary>
            /// Values start at 1, so a default 0 matches no member.
            /// </summary>
            Shutdown = 0x1,
            Reboot = 0x2,
            Reboot2WinRecovery = 0x3
        }

        private SystemStatus _st;
        public SystemChangedEventArgs(SystemStatus status)
        {
            _st = status;
        }

        public SystemStatus status
        {
            get { return _st; }
        }
    }
}
