/*
 * Declares operating-system and CPU-architecture enums plus P/Invoke signatures for macOS native
 * libraries: libc's sysctlbyname, the Objective-C runtime, CoreFoundation strings and
 * dictionaries, DiskArbitration disk descriptions and IOKit registry properties. Handles returned
 * by Create or Copy functions are owned by the caller and must be released with CFRelease, or
 * IOObjectRelease for IOKit objects.
 */
using System;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;
using System.Management;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace JalreRio.Net
{
	/// <summary>
	/// Unknown is the first member, so an unassigned OSArch field reads as Unknown.
	/// </summary>
	enum OSArch 
	{ 
		Unknown, 
		X86, 
		X64, 
		Arm,
		Arm64
	}
	enum OSType { Unknown, Windows, Linux, MacOS }
	static class NativeMacOS
	{
		/// <summary>
		/// These library names are resolved by the native loader; framework names are paths inside
		/// the system frameworks.
		/// </summary>
		const string LibC = "libc";
		const string LibObjectiveC = "libobjc";
		const string CoreFoundation = "CoreFoundation.framework/CoreFoundation";
		const string DiskArbitration = "DiskArbitration.framework/DiskArbitration";
		const string IOKit = "IOKit.framework/IOKit";
		/// <summary>
		/// Used as the encoding argument for both CFStringCreateWithCString and CFStringGetCString,
		/// so the two calls agree on ASCII.
		/// </summary>
		internal const uint kCFEncodingASCII = 0x0600;

		/// <summary>
		/// oldLen is in/out: calling with a null output reports the needed size, and a second call
		/// fills a buffer of that size. Returns 0 on success.
		/// </summary>
		[DllImport(LibC, EntryPoint = "sysctlbyname")]
		internal static extern int sysctlbyname([MarshalAs(UnmanagedType.LPStr)] string property, byte[] output, ref IntPtr oldLen, IntPtr newp, IntPtr newlen);

		[DllImport(LibObjectiveC, EntryPoint = "objc_getClass")]
		internal static extern IntPtr objc_getClass(string className);

		/// <summary>
		/// Each objc_msgSend overload binds the same entry point, so the caller must choose the
		/// overload whose arguments match the selector.
		/// </summary>
		[DllImport(LibObjectiveC, EntryPoint = "objc_msgSend")]
		internal static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector);

		[DllImport(LibObjectiveC, EntryPoint = "objc_msgSend")]
		internal static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector, string arg1);

		[DllImport(LibObjectiveC, EntryPoint = "objc_msgSend")]
		internal static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector, IntPtr arg1, IntPtr arg2);

		[DllImport(LibObjectiveC, EntryPoint = "sel_registerName")]
		internal static extern IntPtr sel_registerName(string selectorName);

		[DllImport(CoreFoundation, EntryPoint = "CFRelease")]
		internal static extern void CFRelease(IntPtr cf);

		/// <summary>
		/// Follows the Get rule: the result is not retained and must not be released.
		/// </summary>
		[DllImport(CoreFoundation, EntryPoint = "CFDictionaryGetValue")]
		internal static extern IntPtr CFDictionaryGetValue(IntPtr theDict, IntPtr key);

		[DllImport(CoreFoundation, EntryPoint = "CFStringCreateWithCString")]
		internal static extern IntPtr CFStringCreateWithCString(IntPtr allocator, [MarshalAs(UnmanagedType.LPStr)] string cStr, uint encoding);

		/// <summary>
		/// Returns false when the buffer is too small; bufferSize is in bytes, including the
		/// terminator.
		/// </summary>
		[DllImport(CoreFoundation, EntryPoint = "CFStringGetCString")]
		[return: MarshalAs(UnmanagedType.U1)]
		internal static extern bool CFStringGetCString(IntPtr theString, StringBuilder buffer, long bufferSize, uint encoding);

		[DllImport(CoreFoundation, EntryPoint = "CFUUIDCreateString")]
		internal static extern IntPtr CFUUIDCreateString(IntPtr allocator, IntPtr uuid);

		[DllImport(CoreFoundation, EntryPoint = "CFStringCreateWithFormat")]
		internal static extern IntPtr CFStringCreateWithFormat(IntPtr allocator, IntPtr formatOptions, IntPtr format, IntPtr arg);

		[DllImport(DiskArbitration, EntryPoint = "DASessionCreate")]
		internal static extern IntPtr DASessionCreate(IntPtr allocator);

		[DllImport(DiskArbitration, EntryPoint = "DADiskCreateFromBSDName")]
		internal static extern IntPtr DADiskCreateFromBSDName(IntPtr allocator, IntPtr session, string name);

		[DllImport(DiskArbitration, EntryPoint = "DADiskCreateFromVolumePath")]
		internal static extern IntPtr DADiskCreateFromVolumePath(IntPtr allocator, IntPtr session, IntPtr url);

		[DllImport(DiskArbitration, EntryPoint = "CFURLCreateFromFileSystemRepresentation")]
		internal static extern IntPtr CFURLCreateFromFileSystemRepresentation(IntPtr allocator, [MarshalAs(UnmanagedType.LPStr)] string path, int pathLen, bool isDirectory);

		/// <summary>
		/// Follows the Copy rule: the returned dictionary is owned and may be null.
		/// </summary>
		[DllImport(DiskArbitration, EntryPoint = "DADiskCopyDescription")]
		internal static extern IntPtr DADiskCopyDescription(IntPtr disk);

		/// <summary>
		/// Consumes one reference to the matching dictionary and returns 0 when nothing matches.
		/// </summary>
		[DllImport(IOKit, EntryPoint = "IOServiceGetMatchingService")]
		internal static extern uint IOServiceGetMatchingService(uint masterPort, IntPtr matching);

		[DllImport(IOKit, EntryPoint = "IOServiceMatching")]
		internal static extern IntPtr IOServiceMatching(string s);

		[DllImport(IOKit, EntryPoint = "IORegistryEntryCreateCFProperty")]
		internal static extern IntPtr IORegistryEntryCreateCFProperty(uint entry, IntPtr key, IntPtr allocator, uint options);

		[DllImport(IOKit, EntryPoint = "IOObjectRelease")]
		internal static extern int IOObjectRelease(uint o);

		/// <summary>
		/// These keys must be converted to CFStrings before they can be looked up with
		/// CFDictionaryGetValue.
		/// </summary>
		internal const string kDAVolumeUUIDKey = "DAVolumeUUID";
		internal const string kDAMediaUUIDKey = "DAMediaUUID";
	}
}
namespace PelsaNix
{
	/// <summary>
	/// Undefined is member 0, so it is the default value.
	/// </summary>
	public enum WinOs { Undefined, x86, x64, ARM64, AnyCPU }
	public enum OtherOs { AnyCPU }


}
