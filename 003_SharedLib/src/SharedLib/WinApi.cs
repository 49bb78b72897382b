/*
 * Declares the Win32 calls the program uses: CopyFileEx, whose progress callback can return
 * PROGRESS_CONTINUE or PROGRESS_CANCEL, and the two user32 calls that Show_Prev_Instance applies
 * to the windows of other processes with the same name.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SharedLib
{
    public static class WinApi
    {
        public enum CopyProgressResult : uint
        {
            PROGRESS_CONTINUE = 0,
            PROGRESS_CANCEL = 1,
        }

        public enum CopyProgressCallbackReason : uint
        {
            CALLBACK_CHUNK_FINISHED = 0,
        }

        public delegate CopyProgressResult CopyProgressRoutine(long TotalFileSize, long TotalBytesTransferred,
            long StreamSize, long StreamBytesTransferred, uint dwStreamNumber,
            CopyProgressCallbackReason dwCallbackReason, IntPtr hSourceFile, IntPtr hDestinationFile, IntPtr lpData);

        /// <summary>
        /// SetLastError lets a false return be followed by Marshal.GetLastWin32Error to learn why
        /// the copy failed.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CopyFileEx(string lpExistingFileName, string lpNewFileName,
            CopyProgressRoutine lpProgressRoutine, IntPtr lpData, IntPtr pbCancel, uint dwCopyFlags);

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hwnd, int cmd);
        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hwnd);

        // the windows of the other copies of this program are brought to the front
        public static void Show_Prev_Instance()
        {
            Process cur = Process.GetCurrentProcess();
            // Processes are matched only by process name, so any process with the same executable
            // name counts; this process is skipped by its id.
            foreach (Process p in Process.GetProcessesByName(cur.ProcessName))
            {
                // A process whose main window handle is zero is passed over, since both user32
                // calls need a window handle.
                if (p.Id != cur.Id && p.MainWindowHandle != IntPtr.Zero)
                {
                    ShowWindow(p.MainWindowHandle, 9);  // SW_RESTORE
                    SetForegroundWindow(p.MainWindowHandle);
                }
            }
        }
    }
}
