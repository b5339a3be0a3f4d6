/*
 * Collects Win32 P/Invoke declarations and constants from user32, kernel32, shell32 and shlwapi,
 * plus two helpers built on them. RefreshDesktop finds the desktop icon list view through a chain
 * of window lookups and posts it an F5 key press. getSymlinkPath opens a path, reads its reparse
 * data through DeviceIoControl into SymlinkInfo and returns the link's print name, or null on
 * failure.
 */
using System;
using System.IO;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

public class WinUtil {

    #region Refresh Windows
    public const int HWND_BROADCAST = 0xffff;
    public const int WM_WININICHANGE = 0x001A;
    /// <summary>
    /// Same message number as WM_WININICHANGE; both names refer to one message.
    /// </summary>
    public const int WM_SETTINGCHANGE = 0x001A;

    //
    // Summary:
    //     Broadcasts a message from a thread to all other threads
    //      
    // Parameters: 
    //  hWnd - Handle to represent a window
    //  Msg - Message to be sent.
    //  wParam - Additional message - specific informtaion.
    //  lParam - Additional message - specific informtaion.
    //  fuFlags - The behavior of this function. Please refer msdn document.
    //  uTimeout - The duration, in milliseconds, of the time-out period.
    //  lpdwResult - out param - Pointer to receive the result of the message processing . The value of the variable will be specific to the message being sent
    [DllImport("user32.dll")]
    public static extern int SendMessage(IntPtr hWnd, uint wMsg, uint wParam, uint lParam);

    [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr SendMessageTimeout(IntPtr hWnd, Int32 Msg, IntPtr wParam, String lParam, UInt32 fuFlags, UInt32 uTimeout, IntPtr lpdwResult);

    public const int INI_INTL = 1; //Setting the value as internationalization
    public const int SMTO_ABORTIFHUNG = 0x0002; //Abort the operation if the system is hung.

    [DllImport("user32.dll")]
    public static extern Int32 PostMessage(IntPtr hwnd, Int32 msg, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")]
    public static extern IntPtr FindWindow(string className, string caption);
    [DllImport("user32.dll")]
    public static extern IntPtr FindWindowEx(IntPtr parent, IntPtr startChild, string className, string caption);

    [DllImport("user32.dll", SetLastError = false)]
    public static extern bool ReleaseCapture();

    /// <summary>
    /// Sending WM_NCLBUTTONDOWN with HT_CAPTION makes Windows handle a mouse press as one on the
    /// title bar.
    /// </summary>
    public const int WM_NCLBUTTONDOWN = 0xA1;
    public const int HT_CAPTION = 0x2;

    [DllImport("shell32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);
    public const int SHCNE_ASSOCCHANGED = 0x8000000;

    /// <summary>
    /// EntryPoint maps this managed name onto Wow64EnableWow64FsRedirection. Passing false turns
    /// off file system redirection for the calling thread of a 32-bit process on 64-bit Windows.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "Wow64EnableWow64FsRedirection")]
    public static extern bool EnableWow64FSRedirection(bool enable);

    // Sends F5 to the desktop list view so that the desktop is refreshed
    public static void RefreshDesktop()
    {
        const int WM_KEYDOWN = 0x100;
        const int WM_KEYUP = 0x101;
        const int VK_F5 = 0x74;
        // Any failure is swallowed, so the caller gets no sign of whether the refresh happened.
        try
        {
            // Each lookup uses the previous handle as its parent: Program Manager, then its shell
            // view, then the list view holding the icons.
            IntPtr hWnd = FindWindow("Progman", "Program Manager");
            hWnd = FindWindowEx(hWnd, IntPtr.Zero, "SHELLDLL_DefView", null);
            hWnd = FindWindowEx(hWnd, IntPtr.Zero, "SysListView32", null);
            // Key down, then key up, both posted rather than sent, so the call returns without
            // waiting for the desktop to redraw.
            PostMessage(hWnd, WM_KEYDOWN, new IntPtr(VK_F5), IntPtr.Zero);
            PostMessage(hWnd, WM_KEYUP, new IntPtr(VK_F5), new IntPtr(int.MinValue));
        }
        catch { }
    }

    #endregion Refresh Windows

    #region Console Attach
    [DllImport("kernel32.dll")]
    public static extern bool AttachConsole(int input);
    [DllImport("kernel32.dll")]
    public static extern bool FreeConsole();
    [DllImport("kernel32.dll")]
    public static extern IntPtr GetConsoleWindow();
    /// <summary>
    /// True while the process has a console, for example after AttachConsole succeeds, and false
    /// again after FreeConsole.
    /// </summary>
    public static bool isConsolePresent
    {
        get
        {
            return GetConsoleWindow() != IntPtr.Zero;
        }
    }
    #endregion Console Attach

    #region Symlink
    /// <summary>
    /// dwFlags takes a WinUtilConsts.SymbolicLink value cast to int; when the call returns false,
    /// Marshal.GetLastWin32Error gives the reason.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CreateSymbolicLink(string lpSymlinkFileName, string lpTargetFileName, int dwFlags);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CreateHardLink(string lpHardlinkFileName, string lpTargetFileName, IntPtr attributes);

    /// <summary>
    /// Returns a SafeFileHandle, so a failure shows as IsInvalid instead of an exception, and
    /// disposing the handle closes it.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
       IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, IntPtr lpInBuffer,
        int nInBufferSize, IntPtr lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, IntPtr lpOverlapped);

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool PathRelativePathToW(StringBuilder pszPath, string pszFrom, FileAttributes
        dwAttrFrom, string pszTo, FileAttributes dwAttrTo);

    internal const int ioctlGetReparsePoint = 0x900a8;

    internal const uint symLinkTag = 0xa000000c;

    /// <summary>
    /// Sequential layout matching the reparse data read by getSymlinkPath. Name offsets and lengths
    /// are byte counts into PathBuffer, and its fixed size is part of Marshal.SizeOf and so of the
    /// allocated output buffer.
    /// </summary>
    internal struct SymlinkInfo
    {
        public uint ReparseTag;

        public ushort ReparseDataLength;

        public ushort Reserved;

        public ushort SubstituteNameOffset;

        public ushort SubstituteNameLength;

        public ushort PrintNameOffset;

        public ushort PrintNameLength;

        public uint Flags;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 0x20000)]
        public byte[] PathBuffer;
    }

    // Reference : https://stackoverflow.com/questions/2260229/pinvoke-pininvoke-dllimport-and-unsupported-datatypes
    // Reference : https://stackoverflow.com/questions/21369957/does-marshal-sizeof-return-a-boxed-integer
    // Reference : https://stackoverflow.com/questions/3633778/using-ints-where-bool-is-expected-in-marshalling
    public static string getSymlinkPath(string path, out bool isRelative)
    {
        // Returns the link's print name, or null if the file cannot be opened, the control call
        // fails, the tag differs or anything throws. isRelative is set first, so it is false on
        // every null return.
        isRelative = false;
        // Checking to see if the file is a symbolic link
        try
        {
            using (var file = CreateFile(path, 0, 7, IntPtr.Zero, 3, 0x2200000, IntPtr.Zero))
            {
                if (file.IsInvalid) return null;

                // DangerousGetHandle hands out the raw handle without taking a reference, so the
                // SafeFileHandle has to stay open until DeviceIoControl returns. It is disposed
                // right after the call, and the later using Dispose does nothing.
                IntPtr handle = file.DangerousGetHandle();
                int size = Marshal.SizeOf(typeof(SymlinkInfo));
                IntPtr output = Marshal.AllocHGlobal(size);

                //Check to see if the current path is a symbolic link

                bool status;
                int bytesReturned;

                try
                {
                    status = DeviceIoControl(handle, WinUtil.ioctlGetReparsePoint, IntPtr.Zero, 0, output, size, out bytesReturned, IntPtr.Zero);
                    file.Dispose();

                    if (!status) return null;

                    var symlinkInfo = (SymlinkInfo)Marshal.PtrToStructure(output, typeof(SymlinkInfo));
                    if (symlinkInfo.ReparseTag != WinUtil.symLinkTag) return null;

                    // Unicode here is UTF-16, two bytes per character: an offset of 0 and a length
                    // of 20 decode ten characters from the start of PathBuffer.
                    var target = System.Text.Encoding.Unicode.GetString(symlinkInfo.PathBuffer, symlinkInfo.PrintNameOffset, symlinkInfo.PrintNameLength);
                    isRelative = (symlinkInfo.Flags & 1) == 1;
                    return target;
                }
                finally
                {
                    // Freeing in finally releases the unmanaged buffer after early returns and
                    // exceptions alike.
                    Marshal.FreeHGlobal(output);
                }
            }
        }
        catch { }
        return null;
    }
    #endregion Symlink
}

public static class WinUtilConsts
{
    /// <summary>
    /// Flags of CreateSymbolicLink.
    /// </summary>
    public enum SymbolicLink
    {
        File = 0,
        Directory = 1
    }
}
