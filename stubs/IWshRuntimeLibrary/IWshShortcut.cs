// Stand-in for the shortcut interface of the Windows Script Host object model (a COM type
// library, imported on Windows). Only the members that Shortcuts.cs sets are declared; the object
// itself comes from the WScript.Shell COM class, which exists only on Windows.
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    [ComImport]
    [Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IWshShortcut
    {
        [DispId(1000)] string Arguments { get; set; }
        [DispId(1001)] string Description { get; set; }
        [DispId(1003)] string IconLocation { get; set; }
        [DispId(1005)] string TargetPath { get; set; }
        [DispId(1007)] string WorkingDirectory { get; set; }
        [DispId(2001)] void Save();
    }
}
