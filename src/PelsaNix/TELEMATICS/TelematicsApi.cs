/*
 * Declares P/Invoke entry points into a native telematics client library and the delegate types
 * that it calls back through. Callers start with InitializeTelematics, then record events,
 * metrics, exceptions and licence checks, and can query the library's version and available
 * telematics identifiers. Every import returns a native int status whose meaning is set by the
 * library. The three Set…Callback functions hand managed delegates to native code so that it can
 * report errors, warnings and information messages.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PelsaNix.TELEMATICS
{
    public static class TelematicsApi
    {

        /// <summary>
        /// The path is relative, so the native loader resolves it at the first call, and a missing
        /// file then raises DllNotFoundException.
        /// </summary>
        private const string TelematicsCommunicationAssemblyName = "Lib\\TelematicsClient.dll";

        /// <summary>
        /// EntryPoint maps the friendlier managed name onto the exported symbol; the other imports
        /// rely on their method names matching the exports exactly.
        /// </summary>
        [DllImport(TelematicsCommunicationAssemblyName, EntryPoint = "Telematics_Initialize", CallingConvention = CallingConvention.Cdecl)]
        public static extern int InitializeTelematics([MarshalAs(UnmanagedType.LPStr)]string productId, [MarshalAs(UnmanagedType.LPStr)]string storageLocation);

        /// <summary>
        /// eventData has no MarshalAs, but CharSet.Ansi still passes it as an ANSI string, the same
        /// as the explicit LPStr on eventId.
        /// </summary>
        [DllImport(TelematicsCommunicationAssemblyName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int Telematics_TrackEvent([MarshalAs(UnmanagedType.LPStr)]string eventId, string eventData);

        [DllImport(TelematicsCommunicationAssemblyName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int Telematics_Compress(bool forceCurrent);

        [DllImport(TelematicsCommunicationAssemblyName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int Telematics_TrackMetric([MarshalAs(UnmanagedType.LPStr)]string metricId, double metricValue);

        [DllImport(TelematicsCommunicationAssemblyName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int Telematics_TrackException(Exception ex);

        [DllImport(TelematicsCommunicationAssemblyName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int Telematics_TrackLicenseCheck([MarshalAs(UnmanagedType.LPStr)]string featureId);

        /// <summary>
        /// The caller allocates the StringBuilder with enough capacity and passes that capacity as
        /// the size argument, and the marshaler copies the native output back into it.
        /// </summary>
        [DllImport(TelematicsCommunicationAssemblyName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int Telematics_GetAvailableTelematics([MarshalAs(UnmanagedType.LPStr)]StringBuilder telematicsIds, int telematicsIdsSize);

        [DllImport(TelematicsCommunicationAssemblyName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int Telematics_GetVersion([MarshalAs(UnmanagedType.LPStr)]StringBuilder version, int versionLength);

        /// <summary>
        /// The marshaled function pointer is valid only while the managed delegate stays alive, so
        /// the caller must hold a reference to it for as long as native code may call it.
        /// </summary>
        [DllImport(TelematicsCommunicationAssemblyName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int Telematics_SetErrorCallback([MarshalAs(UnmanagedType.FunctionPtr)]ErrorCallback pErrorCB);

        [DllImport(TelematicsCommunicationAssemblyName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int Telematics_SetWarningCallback([MarshalAs(UnmanagedType.FunctionPtr)]WarningCallback pWarningCB);

        [DllImport(TelematicsCommunicationAssemblyName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int Telematics_SetInfoCallback([MarshalAs(UnmanagedType.FunctionPtr)]InfoCallback pInfoCB);

        /// <summary>
        /// The callbacks are declared StdCall, while the imports themselves use Cdecl.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ErrorCallback(string message);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void WarningCallback(string message);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void InfoCallback(string message);

    }
}
