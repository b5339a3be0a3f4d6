using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace PelsaNix.LIME
{
    /// <summary>
    /// P/Invoke bindings to the native web client for sign-in, package download, license activation
    /// and token handling. Buffer rules match LimeApi. Every output StringBuilder needs a capacity
    /// at least equal to the size argument paired with it.
    /// </summary>
    public static class LimeWebClientAPI
    {
        /// <summary>
        /// A shared size for output buffers. For example, a StringBuilder created with this
        /// capacity is passed together with this same value as the length argument.
        /// </summary>
        public const int MAX_BUFFER_SIZE = 4095;
        /* APP Launching should provide this client type while calling  LimeWeb_Initialize */
        public const string CLIENT_TYPE = "CLI";

        /// <summary>
        /// Relative path, resolved and loaded on first use in the same way as the licensing client
        /// library.
        /// </summary>
        const string LIMEWebClientAssemblyName = @"Lib\LimeWebClient.dll";
        /// <summary>
        /// Separate from the LimeApi delegates of the same name, because the setters here take this
        /// type. Hold a reference for as long as it stays registered.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ErrorCallback(string message);
        /// <summary>
        /// Declared but not taken by any setter in this class.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void WarningCallback(string message);
        /// <summary>
        /// Registered through LimeWeb_SetInfoCallback. The same lifetime rule applies.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void InfoCallback(string message);

        /// <summary>
        /// The bool is marshaled by default as a 4-byte Win32 BOOL, so the native parameter must be
        /// int-sized. CLIENT_TYPE is the value meant for clientType.
        /// </summary>
        [DllImport(LIMEWebClientAssemblyName, CharSet = CharSet.Ansi, EntryPoint = "LimeWeb_Initialize", CallingConvention = CallingConvention.Cdecl)]
		public static extern LimeReturnCodes InitializeWebClient([MarshalAs(UnmanagedType.LPStr)] string appName, [MarshalAs(UnmanagedType.LPStr)] string appVersion, [MarshalAs(UnmanagedType.LPStr)] string clientType, bool staging);

        /// <summary>
        /// Only error and info setters are bound here. Passing null gives the native side a null
        /// function pointer.
        /// </summary>
        [DllImport(LIMEWebClientAssemblyName, CharSet = CharSet.Ansi, EntryPoint = "LimeWeb_SetErrorCallback", CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes LimeWeb_SetErrorCallback([MarshalAs(UnmanagedType.FunctionPtr)] ErrorCallback pErrorCB);

        /// <summary>
        /// The delegate must stay referenced while registered.
        /// </summary>
        [DllImport(LIMEWebClientAssemblyName, CharSet = CharSet.Ansi, EntryPoint = "LimeWeb_SetInfoCallback", CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes LimeWeb_SetInfoCallback([MarshalAs(UnmanagedType.FunctionPtr)] InfoCallback pInfoCB);

        /// <summary>
        /// The credentials are marshaled as ANSI. Characters outside the current code page are
        /// converted to best-fit or replacement characters before they reach the native side.
        /// </summary>
        [DllImport(LIMEWebClientAssemblyName, CharSet = CharSet.Ansi, EntryPoint = "LimeWeb_Login", CallingConvention = CallingConvention.Cdecl)]
		public static extern LimeReturnCodes Login([MarshalAs(UnmanagedType.LPStr)] string userName, [MarshalAs(UnmanagedType.LPStr)] string password,[MarshalAs(UnmanagedType.LPStr)] StringBuilder errorMsg, int errorMsgLength);

        /// <summary>
        /// Takes no credentials. The native side decides which token to use.
        /// </summary>
        [DllImport(LIMEWebClientAssemblyName, CharSet = CharSet.Ansi, EntryPoint = "LimeWeb_LoginWithToken", CallingConvention = CallingConvention.Cdecl)]
		public static extern LimeReturnCodes LoginWithToken([MarshalAs(UnmanagedType.LPStr)] StringBuilder errorMsg, int errorMsgLength);

        /// <summary>
        /// isMandatory is marshaled as a 4-byte BOOL. The error buffer is filled only as far as
        /// errorMsgLength allows.
        /// </summary>
        [DllImport(LIMEWebClientAssemblyName, CharSet = CharSet.Ansi, EntryPoint = "LimeWeb_RefreshAll", CallingConvention = CallingConvention.Cdecl)]
		public static  extern LimeReturnCodes RefreshAll(bool isMandatory, [MarshalAs(UnmanagedType.LPStr)]  StringBuilder errorMsg, int errorMsgLength);

		/* The package is downloaded to a temporary location */
		[DllImport(LIMEWebClientAssemblyName, CharSet = CharSet.Ansi, EntryPoint = "LimeWeb_DownloadPackage", CallingConvention = CallingConvention.Cdecl)]
		public static extern LimeReturnCodes DownloadPackage([MarshalAs(UnmanagedType.LPStr)] string packageId, [MarshalAs(UnmanagedType.LPStr)]  StringBuilder fileLocation, int fileLocationLength, [MarshalAs(UnmanagedType.LPStr)] StringBuilder errorMsg, int errorMsgLength);

		/* Logout will remove all the packages in temporary location (cuurently we delete only the top level directory) */
		[DllImport(LIMEWebClientAssemblyName, CharSet = CharSet.Ansi, EntryPoint = "LimeWeb_Logout", CallingConvention = CallingConvention.Cdecl)]
		public static extern LimeReturnCodes Logout( [MarshalAs(UnmanagedType.LPStr)] StringBuilder errorMsg, int errorMsgLength);

		/// <summary>
		/// The size arguments come after all three buffers and in a different order:
		/// errorMsgLength, then tokenIDSize, then packageFileSize. Keep this order exactly as the
		/// native signature has it. Swapping sizes tells the native side the wrong length for a
		/// buffer. isForce is a 4-byte BOOL.
		/// </summary>
		[DllImport(LIMEWebClientAssemblyName, CharSet = CharSet.Ansi, EntryPoint = "LimeWeb_downloadPackageByOS", CallingConvention = CallingConvention.Cdecl)]
		public static extern LimeReturnCodes downloadPackageByOS([MarshalAs(UnmanagedType.LPStr)] string componentString, [MarshalAs(UnmanagedType.LPStr)] StringBuilder packageFile,[MarshalAs(UnmanagedType.LPStr)] StringBuilder tokenID, [MarshalAs(UnmanagedType.LPStr)] StringBuilder errorMsg, int errorMsgLength, int tokenIDSize, int packageFileSize, bool isForce, [MarshalAs(UnmanagedType.LPStr)] string version, [MarshalAs(UnmanagedType.LPStr)] string OS, [MarshalAs(UnmanagedType.LPStr)] string targetArch, [MarshalAs(UnmanagedType.LPStr)] string distribution, [MarshalAs(UnmanagedType.LPStr)] string branch);

		/// <summary>
		/// Both username and password come back through caller-sized buffers. Each length must not
		/// exceed its builder's capacity.
		/// </summary>
		[DllImport(LIMEWebClientAssemblyName, CharSet = CharSet.Ansi, EntryPoint = "LimeWeb_GetCredentials", CallingConvention = CallingConvention.Cdecl)]
		public static extern LimeReturnCodes GetCredentials([MarshalAs(UnmanagedType.LPStr)] StringBuilder username, int usernameLength, [MarshalAs(UnmanagedType.LPStr)] StringBuilder password, int passwordLength, [MarshalAs(UnmanagedType.LPStr)] StringBuilder errorMsg, int errorMsgLength);

        /// <summary>
        /// activationIds is filled up to activationIdsLength. Its format is whatever the native
        /// side writes.
        /// </summary>
        [DllImport(LIMEWebClientAssemblyName, CharSet = CharSet.Ansi, EntryPoint = "LimeWeb_ActivateLicenseByProduct", CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes ActivateLicenseByProduct([MarshalAs(UnmanagedType.LPStr)] string productId, [MarshalAs(UnmanagedType.LPStr)]  StringBuilder activationIds, int activationIdsLength, [MarshalAs(UnmanagedType.LPStr)] StringBuilder errorMsg, int errorMsgLength);

		/// <summary>
		/// Here each size directly follows its buffer, unlike downloadPackageByOS. The parameter
		/// name toeknID is used as it stands.
		/// </summary>
		[DllImport(LIMEWebClientAssemblyName, CharSet = CharSet.Ansi, EntryPoint = "LimeWeb_DownloadPackageV3", CallingConvention = CallingConvention.Cdecl)]
		public static extern LimeReturnCodes LimeWeb_DownloadPackageV3([MarshalAs(UnmanagedType.LPStr)] string componentString, [MarshalAs(UnmanagedType.LPStr)] StringBuilder fileLocation, int fileLocationSize, [MarshalAs(UnmanagedType.LPStr)] StringBuilder toeknID, int tokenIDSize, [MarshalAs(UnmanagedType.LPStr)] StringBuilder errorMsg, int errorMsgLength, bool isForce, [MarshalAs(UnmanagedType.LPStr)] string version, [MarshalAs(UnmanagedType.LPStr)] string branch);

		/// <summary>
		/// Same layout as LimeWeb_DownloadPackageV3, with targetArch inserted between version and
		/// branch. Positional callers must shift the arguments after it.
		/// </summary>
		[DllImport(LIMEWebClientAssemblyName, CharSet = CharSet.Ansi, EntryPoint = "LimeWeb_DownloadPackageV3ByTargetArch", CallingConvention = CallingConvention.Cdecl)]
		public static extern LimeReturnCodes LimeWeb_DownloadPackageV3ByTargetArch([MarshalAs(UnmanagedType.LPStr)] string componentString, [MarshalAs(UnmanagedType.LPStr)] StringBuilder fileLocation, int fileLocationSize, [MarshalAs(UnmanagedType.LPStr)] StringBuilder toeknID, int tokenIDSize, [MarshalAs(UnmanagedType.LPStr)] StringBuilder errorMsg, int errorMsgLength, bool isForce, [MarshalAs(UnmanagedType.LPStr)] string version, [MarshalAs(UnmanagedType.LPStr)] string targetArch, [MarshalAs(UnmanagedType.LPStr)] string branch);

		/// <summary>
		/// Unlike RefreshAll, this takes no isMandatory argument.
		/// </summary>
		[DllImport(LIMEWebClientAssemblyName, CharSet = CharSet.Ansi, EntryPoint = "LimeWeb_RefreshAllV3", CallingConvention = CallingConvention.Cdecl)]
		public static extern LimeReturnCodes RefreshAllV3([MarshalAs(UnmanagedType.LPStr)] StringBuilder errorMsg, int errorMsgLength);
		
		/// <summary>
		/// The return is marshaled as a BSTR. The marshaler copies it into a managed string and
		/// frees it with SysFreeString, so the native side must allocate it as a BSTR.
		/// </summary>
		[DllImport(LIMEWebClientAssemblyName, CharSet = CharSet.Ansi, EntryPoint = "LimeWeb_GetVersion", CallingConvention = CallingConvention.Cdecl)]
		[return:MarshalAs(UnmanagedType.BStr)]
		public static extern string GetLimeWebClientVersion();

        /// <summary>
        /// Similar to LimeWeb_Login() function, which uses the other username and password.
        /// If the username or password are for a Cloud Dependency supplied accounts, the token returned
        /// or failure result from this method will match that expectation.
        /// </summary>
        /// <param name="userName">supplies the user name</param>
        /// <param name="password">supplies the password</param>
        /// <param name="errorMsg">LPBSTR. BSTR buffer in which the error message can be stored if an error occurs.</param>
        /// <param name="errorMsgLength">the size of the buffer in bytes</param>
        /// <returns></returns>
        [DllImport(LIMEWebClientAssemblyName, CharSet = CharSet.Ansi, EntryPoint = "LimeWeb_LoginV2", CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes LoginV2([MarshalAs(UnmanagedType.LPStr)] string userName, 
            [MarshalAs(UnmanagedType.LPStr)] string password, [MarshalAs(UnmanagedType.LPStr)] StringBuilder errorMsg, int errorMsgLength);

        /// <summary>
        /// Similar to the LimeWeb_LoginWithToken() function.
        /// If the username or password are for a Cloud Dependency supplied accounts, the token returned
        /// or failure result from this method will match that expectation.  If not, will behave identically
        /// to the above method.
        /// </summary>
        /// <param name="errorMsg"></param>
        /// <param name="errorMsgLength"></param>
        /// <returns></returns>
        [DllImport(LIMEWebClientAssemblyName, CharSet = CharSet.Ansi, EntryPoint = "LimeWeb_LoginWithTokenV2", CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes LoginWithTokenV2([MarshalAs(UnmanagedType.LPStr)] StringBuilder errorMsg, int errorMsgLength);

        /// <summary>
        /// Checks user's subscriptions with Lime for updates to the specificied component, and downloads the 
        /// package for the latest version available.
        /// No effort is given to prevent loss of data or to ensure that the new version is installed/compatible.
        /// 
        /// This method is intended for use with Cloud Dependency enabled clients where the additional headers 
        /// specifically activating the dependent download return an error code and error message back
        /// </summary>
        /// <param name="compId">Component ID for which to download the package.</param>
        /// <param name="errorMsg">LPBSTR. BSTR buffer in which the error message can be stored if an error occurs.</param>
        /// <param name="errorMsgLength">Size of the supplied error message buffer in bytes.</param>
        /// <returns></returns>
        [DllImport(LIMEWebClientAssemblyName, CharSet = CharSet.Ansi, EntryPoint = "LimeWeb_RefreshComponentV2", CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes RefreshComponentV2([MarshalAs(UnmanagedType.LPStr)] string compId, 
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder errorMsg, int errorMsgLength);

        /// <summary>
        /// Similar to LimeWeb_Logout() function.
        /// If the user account used is for a Cloud Dependency supplied account, the token returned
        /// or failure result from this method will match that expectation.  Invalid Logout calls are silently
        /// ignored, so this will not return an error.
        /// </summary>
        /// <param name="errorMsg">LPBSTR buffer to hold any error messages</param>
        /// <param name="errorMsgLength">Size in bytes of the error message buffer</param>
        /// <returns></returns>
        [DllImport(LIMEWebClientAssemblyName, CharSet = CharSet.Ansi, EntryPoint = "LimeWeb_LogoutV2", CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes LogoutV2([MarshalAs(UnmanagedType.LPStr)] StringBuilder errorMsg, int errorMsgLength);

        /// <summary>
        /// Retrieve the access Token for the client for the current login session.  If no session has been opened
        /// or the session has expired this function will error so check the return code to confirm that this method
        /// completed successfully.  The access token can then be used in conjunction with the Compliance Certificate
        /// to access the Lime Identity Provider's AccessForge service to retrieve an API to utilize a Cloud Dependency.
        /// Similar function available in other languages in the LimeWebClient API, and also supplied with 
        /// the tools to access the CloudDependency supplied resources like the Evaluation AccessToken and 
        /// Feature Unlock API location
        /// </summary>
        /// <param name="accessToken">LPBSTR pointer to a pre-allocated buffer to receive the AccessToken</param>
        /// <param name="accessTokenSize">Size of the supplied AccessToken buffer in bytes</param>
        /// <param name="errorMsg">LPBSTR buffer to hold any error messages</param>
        /// <param name="errorMsgLength">Size in bytes of the error message buffer</param>
        /// <returns>LIME_SUCCESS(0) if operation succeeds, and an error code otherwise</returns>
        [DllImport(LIMEWebClientAssemblyName, CharSet = CharSet.Ansi, EntryPoint = "LimeWeb_GetToken", CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes GetToken([MarshalAs(UnmanagedType.LPStr)] StringBuilder accessToken, int accessTokenSize, [MarshalAs(UnmanagedType.LPStr)] StringBuilder errorMsg, int errorMsgLength);
        
        
        /// <summary>
        /// This function provides the capability to refresh the user's JWS Access Token.  To call this operation the user must
        /// already have an active (non-expired) session.  Once called the internal token value is updated and becomes
        /// immediately available.  NOTE:  JWS tokens have a validity duration of 1hr by default.  This routine can be called
        /// safely anytime to refresh the access validity of a particular session.
        /// </summary>
        /// <param name="errorMsg"></param>
        /// <param name="errorMsgLength"></param>
        /// <returns></returns>
        [DllImport(LIMEWebClientAssemblyName, CharSet = CharSet.Ansi, EntryPoint = "LimeWeb_RefreshAccessTokenV2", CallingConvention = CallingConvention.Cdecl)]
        public static extern LimeReturnCodes RefreshAccessTokenV2([MarshalAs(UnmanagedType.LPStr)] StringBuilder errorMsg, int errorMsgLength);

    }
}
