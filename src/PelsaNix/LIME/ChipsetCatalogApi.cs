using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

namespace PelsaNix.LIME
{
    /// <summary>
    /// Static P/Invoke wrappers over the native chipset client; every entry point uses the Cdecl
    /// convention while the callback delegates below use StdCall, so the two must not be swapped.
    /// </summary>
    public class ChipsetCatalogApi
    {

        /// <summary>
        /// The path is relative, so the DLL is resolved against the process working directory
        /// rather than the assembly folder.
        /// </summary>
        const string ChipsetCatalogSaveAssemblyName = ".\\Lib\\ChipsetClient.dll";

        [DllImport(ChipsetCatalogSaveAssemblyName, EntryPoint = "ChipsetClient_Initialize", CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes InitializeChipsetClient();

        /// <summary>
        /// The catalog text is marshalled as an ANSI, null-terminated string, so characters outside
        /// the ANSI code page do not survive the call.
        /// </summary>
        [DllImport(ChipsetCatalogSaveAssemblyName, EntryPoint = "ChipsetClient_chipsetEntitlementResponse", CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes WriteCatalogToFile([MarshalAs(UnmanagedType.LPStr)] string chipsetCatalogData);


        // validate license for a given chipset
        [DllImport(ChipsetCatalogSaveAssemblyName, EntryPoint = "ChipsetClient_checkChipsetLicense", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes CheckChipsetLicense([MarshalAs(UnmanagedType.LPStr)] string chipset);

        // GetLicensedChipNames List Delimited with ';'
        [DllImport(ChipsetCatalogSaveAssemblyName, EntryPoint = "ChipsetClient_getLicensedChipNames", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes GetLicensedChipNames([MarshalAs(UnmanagedType.LPStr)] StringBuilder chipNamesList, int size);

        /// <summary>
        /// The native side keeps the function pointer after this call returns, so the caller must
        /// hold a reference to the delegate for as long as the callback can fire, or it may be
        /// collected.
        /// </summary>
        [DllImport(ChipsetCatalogSaveAssemblyName, EntryPoint = "ChipsetClient_SetErrorCallback", CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes ChipsetClient_SetErrorCallback([MarshalAs(UnmanagedType.FunctionPtr)]
                                                                    ErrorCallback pErrorCB);


        /// <summary>
        /// This option defines a callback which can be used to log chipset catalog warning
        /// messages from the licensing client to an application's log file or console.
        /// </summary>
        [DllImport(ChipsetCatalogSaveAssemblyName, EntryPoint = "ChipsetClient_SetWarningCallback", CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes ChipsetClient_SetWarningCallback([MarshalAs(UnmanagedType.FunctionPtr)]
                                                                       WarningCallback pWarningCB);

        /// <summary>
        /// This option defines a callback which can be used to log additional chipset catalog information
        /// messages from the licensing client to an application's log file or console.
        /// </summary>
        [DllImport(ChipsetCatalogSaveAssemblyName, EntryPoint = "ChipsetClient_SetInfoCallback", CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes ChipsetClient_SetInfoCallback([MarshalAs(UnmanagedType.FunctionPtr)]
                                                                    InfoCallback pInfoCB);

        /// <summary>
        /// These callbacks are declared StdCall while the setters are Cdecl; the calling convention
        /// must match what the native client uses when it invokes them.
        /// </summary>
        [UnmanagedFunctionPointerAttribute(CallingConvention.StdCall)]
        public delegate void ErrorCallback(string message);

        [UnmanagedFunctionPointerAttribute(CallingConvention.StdCall)]
        public delegate void InfoCallback(string message);

        [UnmanagedFunctionPointerAttribute(CallingConvention.StdCall)]
        public delegate void WarningCallback(string message);


    }
}
