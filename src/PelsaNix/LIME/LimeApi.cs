using System.Text;
using System.Runtime.InteropServices;

namespace PelsaNix.LIME
{
    /// <summary>
    /// Static P/Invoke bindings to the native licensing client. Every member maps by EntryPoint
    /// name to an export of JalreRio.dll, and each return value is read as a LimeReturnCodes
    /// value. Output-buffer methods take a StringBuilder plus an int size. Create the StringBuilder
    /// with at least that capacity, because the native side is told only the int and writes into
    /// the marshaled buffer sized from the builder.
    /// </summary>
    public static class LimeApi
    {
        /// <summary>
        /// The path is relative, so which file gets loaded depends on how the process resolves
        /// relative library paths at run time. The library is loaded on the first call into any
        /// binding, and a missing file surfaces then as DllNotFoundException rather than at
        /// startup.
        /// </summary>
        const string LIMECommunicationAssemblyName = @"Lib\JalreRio.dll";

        /// <summary>
        /// Initializes the Lime engine for a specific userId.
        /// </summary>
        /// <param name="userId">The userid for which the system must be initialized for.</param>
        /// <param name="storageLocation">The machines storage location for the config file.</param>
        /// <returns></returns>
        [DllImport(LIMECommunicationAssemblyName, CharSet = CharSet.Ansi,
            EntryPoint = "Lime_Initialize", CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes InitializeLime([MarshalAs(UnmanagedType.LPStr)] string userId, [MarshalAs(UnmanagedType.LPStr)] string storageLocation);

        /// <summary>
        /// Generates a request to activate a license.
        /// </summary>
        /// <param name="productId">The product id for the requested license.</param>
        /// <param name="licenseId">The feature id for the requested license.</param>
        /// <param name="licenseRequest">The license request to activate the license.</param>
        /// <param name="activateLicenseRequestSize">The size allocated for the activate license request.</param>
        /// <returns></returns>
        [DllImport(LIMECommunicationAssemblyName, CharSet = CharSet.Ansi,
            EntryPoint = "Lime_ActivateLicenseRequest", CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes Lime_ActivateLicenseRequest([MarshalAs(UnmanagedType.LPStr)] string productId, [MarshalAs(UnmanagedType.LPStr)] string licenseId, [MarshalAs(UnmanagedType.LPStr)] StringBuilder activateLicenseRequest, int activateLicenseRequestSize);

        /// <summary>
        /// Parses the activate license response and stores the license information for further use.
        /// </summary>
        /// <param name="activateLicenseResponse">The response received corrosponding to the license request.</param>
        /// <param name="activationId">The Activation Id assosiated with the license.</param>
        /// <param name="activationIdSize">The size of the activation Id.</param>
        /// <param name="errorMessage">The license error message received from the Lime server.</param>
        /// <param name="errorSize">The size of the error message.</param>
        /// <returns></returns>
        [DllImport(LIMECommunicationAssemblyName, CharSet = CharSet.Ansi,
            EntryPoint = "Lime_ActivateLicenseResponse", CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes Lime_ActivateLicenseResponse([MarshalAs(UnmanagedType.LPStr)] string activateLicenseResponse, [MarshalAs(UnmanagedType.LPStr)] StringBuilder activationId, int activationIdSize,
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder errorMessage, int errorSize);

        /// <summary>
        /// Creates a request for deactivation a license.
        /// </summary>
        /// <param name="activationId">The activation id corrosponding to the license to be deactivated.</param>
        /// <param name="deactivateLicenseRequest">The license deactivation request created.</param>
        /// <param name="deactivateLicenseRequestSize">The size allocated for the license deactivation request.</param>
        /// <returns></returns>
        [DllImport(LIMECommunicationAssemblyName, CharSet = CharSet.Ansi,
            EntryPoint = "Lime_DeactivateLicenseRequest", CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes Lime_DeactivateLicenseRequest([MarshalAs(UnmanagedType.LPStr)] string activationId, [MarshalAs(UnmanagedType.LPStr)] StringBuilder deactivateLicenseRequest, int deactivateLicenseRequestSize);

        /// <summary>
        /// Parses the license deactivation response received from the server.
        /// </summary>
        /// <param name="deactivateLicenseResponse">The license deactivation response</param>
        /// <param name="errorMessage">The license error message</param>
        /// <param name="errorSize">The size allocated for the license error message</param>
        /// <returns></returns>
        [DllImport(LIMECommunicationAssemblyName, CharSet = CharSet.Ansi,
            EntryPoint = "Lime_DeactivateLicenseResponse", CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes Lime_DeactivateLicenseResponse([MarshalAs(UnmanagedType.LPStr)] string deactivateLicenseResponse,
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder errorMessage, int errorSize);

        /// <summary>
        /// Writes the activation Ids of all active licensed to the supplied buffer.
        /// </summary>
        /// <param name="activationIds">A buffer in which identifiers for the activated license can be stored.</param>
        /// <param name="activationIdsSize">The size of activationIds buffer in bytes.</param>
        /// <returns></returns>
        [DllImport(LIMECommunicationAssemblyName, CharSet = CharSet.Ansi,
            EntryPoint = "Lime_GetActiveLicenses", CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes Lime_GetActiveLicenses([MarshalAs(UnmanagedType.LPStr)] StringBuilder activationIds, int activationIdsSize);

        /// <summary>
        /// Retrieves all license identifier entries in multi-line format.
        /// </summary>
        /// <param name="activationIds">A buffer in which identifiers for the license can be stored.</param>
        /// <param name="activationIdsSize">The size of activationIds buffer in bytes.</param>
        /// <returns></returns>
        [DllImport(LIMECommunicationAssemblyName, CharSet = CharSet.Ansi,
            EntryPoint = "Lime_GetLicenses", CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes Lime_GetLicenses([MarshalAs(UnmanagedType.LPStr)] StringBuilder activationIds, int activationIdsSize);

        /// <summary>
        /// Retrieves license information for an activated license.
        /// </summary>
        /// <param name="activationId">The activation id corrosponding to the license to be deactivated.</param>
        /// <param name="license">A buffer in which license information will be stored.</param>
        /// <param name="licenseSize">The size of license buffer in bytes.</param>
        /// <returns></returns>
        [DllImport(LIMECommunicationAssemblyName, CharSet = CharSet.Ansi,
            EntryPoint = "Lime_GetLicenseInfo", CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes Lime_GetLicenseInfo([MarshalAs(UnmanagedType.LPStr)] string activationId, [MarshalAs(UnmanagedType.LPStr)] StringBuilder license, int licenseSize);

        /// <summary>
        /// Checks whether a license has been installed on the computer.
        /// </summary>
        /// <param name="productId">The product id for a license that has been activated on the computer.</param>
        /// <param name="featureId">The feature id for a license that has been activated on the computer.</param>
        /// <returns></returns>
        [DllImport(LIMECommunicationAssemblyName,
            EntryPoint = "Lime_CheckLicense", CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes Lime_CheckLicense([MarshalAs(UnmanagedType.LPStr)] string productId, [MarshalAs(UnmanagedType.LPStr)] string featureId);

        /// <summary>
        /// Creates a verify license request.
        /// </summary>
        /// <param name="request">The buffer to copy the verify license request to.</param>
        /// <param name="requestSize">The size of the verify license request buffer.</param>
        /// <returns></returns>
        [DllImport(LIMECommunicationAssemblyName, CharSet = CharSet.Ansi,
            EntryPoint = "Lime_VerifyLicenseRequest", CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes Lime_VerifyLicenseRequest([MarshalAs(UnmanagedType.LPStr)] StringBuilder request, int requestSize);

        /// <summary>
        /// Parses the response for a verify license request.
        /// </summary>
        /// <param name="response">The verify license request response.</param>
        /// <param name="errorMessage">The error Message for the verify license request, if any.</param>
        /// <param name="errorSize">The size of the error Message for the verify license request.</param>
        /// <returns></returns>
        [DllImport(LIMECommunicationAssemblyName, CharSet = CharSet.Ansi,
            EntryPoint = "Lime_VerifyLicenseResponse", CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes Lime_VerifyLicenseResponse([MarshalAs(UnmanagedType.LPStr)] string response, [MarshalAs(UnmanagedType.LPStr)] StringBuilder errorMessage, int errorSize);

        /// <summary>
        /// Converts a Lime return code to its string representation.
        /// </summary>
        /// <param name="error">The buffer to copy the license error status code to.</param>
        /// <param name="errorSize">The size of the error Message buffer.</param>
        /// <returns></returns>
        [DllImport(LIMECommunicationAssemblyName,
           EntryPoint = "Lime_GetErrorString", CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes Lime_GetErrorString([MarshalAs(UnmanagedType.LPStr)] StringBuilder error, int errorSize);

        /// <summary>
        /// Creates a license recovery request.
        /// </summary>
        /// <param name="recoverRequest">The buffer to copy the recover license request to.</param>
        /// <param name="requestSize">The size of recover license request buffer.</param>
        /// <returns></returns>
        [DllImport(LIMECommunicationAssemblyName, CharSet = CharSet.Ansi,
            EntryPoint = "Lime_RecoverLicenseRequest", CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes Lime_RecoverLicenseRequest([MarshalAs(UnmanagedType.LPStr)] StringBuilder recoverRequest, int requestSize);

        /// <summary>
        /// Parses the response for a license recovery response request.
        /// </summary>
        /// <param name="recoverResponse">The license recover request.</param>
        /// <param name="errorMessage">The error Message for the recover request, if any.</param>
        /// <param name="errorSize">The size of the license recovery request error Message.</param>
        /// <returns></returns>
        [DllImport(LIMECommunicationAssemblyName, CharSet = CharSet.Ansi,
            EntryPoint = "Lime_RecoverLicenseResponse", CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes Lime_RecoverLicenseResponse([MarshalAs(UnmanagedType.LPStr)] string recoverResponse, [MarshalAs(UnmanagedType.LPStr)] StringBuilder errorMessage, int errorSize);

        /// <summary>
        /// The callbacks are StdCall while the setters below are Cdecl, so each attribute must
        /// match the native typedef it stands for. The marshaler keeps a delegate alive only for
        /// the duration of the setter call. The caller must hold a reference to any registered
        /// delegate for as long as the native side may invoke it, or the collected delegate will be
        /// called.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ErrorCallback(string message);
        /// <summary>
        /// Same convention and lifetime rule as ErrorCallback. The message parameter is marshaled
        /// as an ANSI string, the delegate default.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void WarningCallback(string message);
        /// <summary>
        /// Same convention and lifetime rule as ErrorCallback. Passing null to the matching setter
        /// hands the native side a null function pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void InfoCallback(string message);

        /// <summary>
        /// Sets up a callback that will be called when an error occurs.
        /// </summary>
        /// <param name="pErrorCB">The callback function to be called. Set to NULL to disable the callback function.</param>
        /// <returns></returns>
        [DllImport(LIMECommunicationAssemblyName, CharSet = CharSet.Ansi,
            EntryPoint = "Lime_SetErrorCallback", CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes Lime_SetErrorCallback([MarshalAs(UnmanagedType.FunctionPtr)] ErrorCallback pErrorCB);

        /// <summary>
        /// Sets up a callback that will be called when a warning occurs.
        /// </summary>
        /// <param name="pWarningCB">The callback function to be called. Set to NULL to disable the callback function.</param>
        /// <returns></returns>
        [DllImport(LIMECommunicationAssemblyName, CharSet = CharSet.Ansi,
           EntryPoint = "Lime_SetWarningCallback", CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes Lime_SetWarningCallback([MarshalAs(UnmanagedType.FunctionPtr)] WarningCallback pWarningCB);

        /// <summary>
        /// Sets up a callback that will be called when a certain information message is triggered.
        /// </summary>
        /// <param name="pInfoCB">The callback function to be called. Set to NULL to disable the callback function.</param>
        /// <returns></returns>
        [DllImport(LIMECommunicationAssemblyName, CharSet = CharSet.Ansi,
           EntryPoint = "Lime_SetInfoCallback", CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes Lime_SetInfoCallback([MarshalAs(UnmanagedType.FunctionPtr)] InfoCallback pInfoCB);

        /// <summary>
        ///  This function provides a last resort removal of license files from disk. 
        ///  No further license checks are allowed until the machine goes online and a new config file is created. 
        ///  It is meant to bail out clients who try to circumvent the license system by copying the license 
        ///  files to other machines, or backdating the system date to circumvent expiration, among other nefarious things.
        /// </summary>
        /// <returns></returns>
        [DllImport(LIMECommunicationAssemblyName, CharSet = CharSet.Ansi,
            EntryPoint = "Lime_DeleteLicenseFiles", CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes Lime_DeleteLicenseFiles();

        /// <summary>
        /// Sets the Licensee Lock State.
        /// </summary>
        /// <param name="key">Contains the state in which the Licensee Lock has to be set in.</param>
        /// <param name="lockState">Contains if the license Locking needs to be enabled/disabled.</param>
        /// <returns></returns>
        [DllImport(LIMECommunicationAssemblyName, CharSet = CharSet.Ansi,
            EntryPoint = "Lime_SetLockState", CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes Lime_SetLockState([MarshalAs(UnmanagedType.LPStr)] string key, uint lockState);

        /// <summary>
        /// To get the status of the lock state of the License Manager.
        /// </summary>
        /// <param name="stateInfo">Contains the information received.</param>
        /// <param name="stateInfoSize">The size of the string received.</param>
        /// <returns></returns>
        [DllImport(LIMECommunicationAssemblyName, CharSet = CharSet.Ansi,
            EntryPoint = "Lime_GetLockState", CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes Lime_GetLockState([MarshalAs(UnmanagedType.LPStr)] StringBuilder stateInfo, int stateInfoSize);

    }

    /// <summary>
    /// Mirrors the native integer return codes. Only the first member and LIME_OTHER_ERROR are
    /// pinned. The rest take 1 through 9 from their order, so inserting, removing or reordering a
    /// member silently shifts the codes they match.
    /// </summary>
    public enum LimeReturnCodes
    {
        /// <summary>
        /// Zero is the only success value. Every other value, including ones not listed, is a
        /// failure to check for.
        /// </summary>
        LIME_SUCCESS = 0,     //Success
        /// <summary>
        /// Implicitly 1. The note points at calling the initialize binding first when this comes
        /// back.
        /// </summary>
        LIME_FILE_ACCESS_ERROR,      //File couldn't be written or read/ Call Init method
        /// <summary>
        /// Implicitly 2.
        /// </summary>
        LIME_INVALID_MACHINE,        //License is not for this machine
        /// <summary>
        /// Implicitly 3.
        /// </summary>
        LIME_INVALID_ID,             //The effective date of the license is wrong
        /// <summary>
        /// Implicitly 4.
        /// </summary>
        LIME_LICENSE_UNAVAILABLE,    //License not yet activated
        /// <summary>
        /// Implicitly 5.
        /// </summary>
        LIME_DECODE_ERROR,           //Data was incorrectly encoded or encrypted
        /// <summary>
        /// Implicitly 6.
        /// </summary>
        LIME_ENCODE_ERROR,           //Data could not be encoded
        /// <summary>
        /// Implicitly 7.
        /// </summary>
        LIME_SERVER_ERROR,           //Some error return from server
        /// <summary>
        /// Implicitly 8.
        /// </summary>
        LIME_PARSING_ERROR,          //License file could not be parsed
        /// <summary>
        /// Implicitly 9. Values 10 through 98 have no name, so a native code in that range casts to
        /// an unnamed enum value rather than failing.
        /// </summary>
        LIME_STALE_UPDATE,           //License server has newer updated copies of license files
        /// <summary>
        /// Pinned explicitly, so adding members above it leaves it at 99 as long as they stay below
        /// that value.
        /// </summary>
        LIME_OTHER_ERROR = 99  //Catch all- please contact Sales
    }
}
