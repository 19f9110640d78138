using System.Runtime;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;

namespace Configuration
{
    /// <summary>
    /// Wrappers for native message-based functions located in user32.dll.
    /// </summary>
    public sealed class NativeMethods
    {
        // BROADCAST MESSAGE DEFINITIONS
        internal const int HWND_BROADCAST = 0xffff;
        /// <summary>
        /// Sent to HWND_BROADCAST, this reaches every top-level window so running programs can
        /// reread changed settings.
        /// </summary>
        internal const int WM_SETTINGCHANGE = 0x001A; // 26

        // SMTO constants
        internal const int SMTO_NORMAL = 0x0000;
        internal const int SMTO_BLOCK = 0x0001;
        /// <summary>
        /// Returns without waiting when a receiver is hung, so one stalled window cannot block the
        /// broadcast.
        /// </summary>
        internal const int SMTO_ABORTIFHUNG = 0x0002;
        internal const int SMTO_NOTIMEOUTIFNOTHUNG = 0x0008;

        [DllImport("USER32")]
        internal static extern int SendMessageTimeout(
            int hWnd,                                     // handle to destination window 
            int Msg,                                  // message 
            int wParam,                               // first message parameter 
            string lParam,                                 // second message parameter 
            int fuFlags,                          // how to send the message 
            int uTimeout,                     // time-out duration 
            int lpdwResult);                   // result of the message processing 

        /// <summary>
        /// Holds only constants and imports, so it is never instantiated.
        /// </summary>
        private NativeMethods()
        {
        }
    }
}
