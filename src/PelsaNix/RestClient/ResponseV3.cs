/*
 * Wraps a result code, a result string and a success flag. The server error subtype adds an error
 * ID and details, and it is always constructed as unsuccessful.
 */
using PelsaNix.LIME;

namespace PelsaNix.RestClient
{
    public class LimeResponse
    {
        /// <summary>
        /// Computed from resultStr, so it cannot be set on its own.
        /// </summary>
        public bool IsNull       { get { return this.resultStr == null;} }
        public bool IsSuccess    { get; set; }               

        public LimeReturnCodes resultCode { get; set; }
        public string resultStr  { get; set; }

        public LimeResponse(LimeReturnCodes code, string resultStr, bool isSuccess)
        {
            this.resultCode = code;
            this.resultStr  = resultStr;
            this.IsSuccess  = isSuccess;
        }
    }

    public class LimeServerErrorResponse : LimeResponse
    {
        public int errorid { get; set; }
        public string errorMessage { get; set; }
        public string errorDetails { get; set; }

        /// <summary>
        /// errMsg goes to both resultStr and errorMessage, so IsNull is true whenever errMsg is
        /// null.
        /// </summary>
        public LimeServerErrorResponse(LimeReturnCodes code, int errID, string errMsg, string errDetails): base(code, errMsg, false)
        {                
            this.errorid = errID;
            this.errorMessage = errMsg;
            this.errorDetails = errDetails;
        }
    }
}
