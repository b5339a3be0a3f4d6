/*
 * Wraps one shared HttpClient aimed at a configurable LIME endpoint and turns each GET, PUT or
 * POST into a SessionResponse holding the status, the body or reason phrase, and flags such as
 * HasInvalidToken. Sign-in and refresh go through native LimeWebClientAPI calls, after which the
 * token JSON from GetToken is mapped through WebClientToken into OauthTokens. Callers then hand
 * the access token to SetAccessToken, which puts it in the shared client's default headers for
 * every later request. A SessionManager must be constructed first, since its constructor creates
 * the static client. Request details are logged only at a registry debug level of 3 or more.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using PelsaNix;
using Newtonsoft.Json;

namespace SessionMgmt.LIME
{
    public class ServerError {
        public int errorCode { get; set; }
        public int errorId { get; set; }
        public string errorMessage { get; set; }
        public string errorDetails { get; set; }
    }

    public class GenericLimePayload {
        public string data { get; set; }
        public string header { get; set; }
    }

    public class GenericLimeMessage {
        public string messageType { get; set; }
        public GenericLimePayload messagePayload { get; set; }
    }

    /// <summary>
    /// Field names match the snake_case keys of the JSON returned by GetToken, so Json.NET binds
    /// them by name; hostTimeUTC is parsed but not copied into OauthTokens.
    /// </summary>
    public class WebClientToken {
        public string user_name;
        public string access_token;
        public string refresh_token;
        public string hostTimeUTC;
    }

    /// <summary>
    /// Result of one REST call: respCode and IsSuccessStatusCode come from parseHttpResponse, while
    /// respStr and HasInvalidToken are filled by the Send methods.
    /// </summary>
    public class SessionResponse
    {
        public bool HasInvalidToken = false;
        public string respStr { get; set; }
        public int respCode { get; set; }
        public bool IsSuccessStatusCode { get; set; }
        /// <summary>
        /// True for both null and empty text, so an empty 200 body is not treated as valid.
        /// </summary>
        public bool IsNull
        {
            get { return String.IsNullOrEmpty(respStr); }
        }
        public bool IsUnauthorized
        {
            get { return respCode == (int)HttpStatusCode.Unauthorized || respCode == (int)HttpStatusCode.Forbidden; }
        }
        /// <summary>
        /// Treats a 400 as expected, so the Send methods keep its body instead of replacing it with
        /// the reason phrase.
        /// </summary>
        public bool IsExpectedStatusCode
        {
            get { return IsSuccessStatusCode || respCode == (int)HttpStatusCode.BadRequest; }
        }
        /// <summary>
        /// IsValid accepts a 400 with a body, whereas IsValidResponse below demands a 2xx status;
        /// for example, a 400 carrying text is valid but is not a valid response.
        /// </summary>
        public bool IsValid
        {
            get { return IsExpectedStatusCode && !IsNull; }
        }
        public bool IsValidResponse
        {
            get { return IsSuccessStatusCode && !IsNull; }
        }
        /// <summary>
        /// Also true after a connection failure, since the Send methods set respCode to 503 when
        /// the request throws.
        /// </summary>
        public bool IsServiceUnavailable
        {
            get { return respCode == (int)HttpStatusCode.ServiceUnavailable || respCode == (int)HttpStatusCode.BadGateway; }
        }
        public void parseHttpResponse(System.Net.Http.HttpResponseMessage response)
        {
            IsSuccessStatusCode = response.IsSuccessStatusCode;
            respCode = (int)response.StatusCode;
        }
    }

    public class SessionManager
    {

        /// <summary>
        /// These fields are static, so every SessionManager shares one client. Each constructor
        /// call replaces both objects, and headers set earlier through SetAccessToken are not
        /// carried over.
        /// </summary>
        static HttpClient mHttpClient = null;
        static HttpClientHandler httpHandler = null;

        #region API gateway client settings
        private const string APIGEE_CLIENT_ID = "<CLIENT_ID>";
        private const string APIGEE_CLIENT_SECRET = "<CLIENT_SECRET>";
        public static string APIGEE_APPNAME = "BRIVETOREditor";
        /// <summary>
        /// Read once from the EndpointUrl app setting, with a built-in fallback. Commands are
        /// relative, so a base ending in a slash keeps its last segment when catalog?OS=Windows is
        /// appended, while a base without the slash loses that segment.
        /// </summary>
        private static readonly string ENDPOINT_URL = System.Configuration.ConfigurationManager.AppSettings["EndpointUrl"] ?? "https://api-gateway.example/qpm/v1/lime/";
        private const string APIGEE_CLIENT_TYPE = "GUI";
        private const string APIGEE_TRACING_ID = "<TRACING_ID>";
        #endregion

        public SessionManager()
        {
            httpHandler = new HttpClientHandler();
            mHttpClient = new HttpClient(httpHandler);
            // Adds TLS 1.2 to the protocols already enabled for the whole process rather than
            // replacing them.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            mHttpClient.BaseAddress = new Uri(ENDPOINT_URL);
        }


        /// <summary>
        /// Joins the program name and OS name with a hyphen, strips spaces from that part only,
        /// then appends a slash and the version; for example, name My App, OS Win 10 and version
        /// 1.2 give MyApp-Win10/1.2.
        /// </summary>
        private static string GetClientVersionRequestHeaderVal()
        {
            string programName = Util.GetTheRunningProgramName() + "-" + Util.GetTheOSName();
            string programVersion = Util.GetTheRunningProgramVersion();
            return programName.Replace(" ", "") + "/" + programVersion;
        }

        /// <summary>
        /// Removes every default header, including the client id and app headers, not only
        /// Authorization.
        /// </summary>
        public void ClearAccessTokens()
        {
            mHttpClient.DefaultRequestHeaders.Clear();
        }

        public void SetAccessToken(string accessToken)
        {
            // Clearing first means a second call replaces the old bearer token instead of adding a
            // second Authorization value.
            mHttpClient.DefaultRequestHeaders.Clear();
            mHttpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);
            mHttpClient.DefaultRequestHeaders.Add("X-OBVIRO-ClientId", APIGEE_CLIENT_ID);
            mHttpClient.DefaultRequestHeaders.Add("X-OBVIRO-TokenType", "OAuth");
            mHttpClient.DefaultRequestHeaders.Add("X-OBVIRO-ClientSecret", APIGEE_CLIENT_SECRET);
            mHttpClient.DefaultRequestHeaders.Add("X-OBVIRO-AppName", APIGEE_APPNAME);
            mHttpClient.DefaultRequestHeaders.Add("X-OBVIRO-ClientType", APIGEE_CLIENT_TYPE);
            mHttpClient.DefaultRequestHeaders.Add("X-OBVIRO-TracingID", APIGEE_TRACING_ID);
        }

        /// <summary>
        /// Logs in through the native API, which reports errors as text in a buffer of capacity
        /// 4095. On success the tokens come from a separate GetToken call, which can still fail.
        /// Never returns null: every failure yields tokens with status Failed.
        /// </summary>
        public OauthTokens LoginAPIGEE(string username, string password)
        {
            StringBuilder errorMsg = new StringBuilder(4095);
            PelsaNix.LIME.LimeReturnCodes ret = PelsaNix.LIME.LimeWebClientAPI.LoginV2(username, password, errorMsg, errorMsg.Capacity);
            OauthTokens tokens = null;
            if (ret == PelsaNix.LIME.LimeReturnCodes.LIME_SUCCESS)
            {
                tokens = GetWebClientOauthToken();
            }
            else
            {
                QLogger.LogError(string.Format("Error in logging in - {0}", errorMsg));
                tokens = new OauthTokens { status = AuthStatus.Failed };
            }
            return tokens;
        }

        public OauthTokens RefreshAPIGEE()
        {
            StringBuilder errorMsg = new StringBuilder(4095);
            // Refreshes whatever session the native layer holds from an earlier login; no token is
            // passed in, and the new tokens are fetched the same way as after login.
            PelsaNix.LIME.LimeReturnCodes ret = PelsaNix.LIME.LimeWebClientAPI.RefreshAccessTokenV2(errorMsg, errorMsg.Capacity);
            OauthTokens tokens = null;
            if (ret == PelsaNix.LIME.LimeReturnCodes.LIME_SUCCESS)
            {
                tokens = GetWebClientOauthToken();
            }
            else
            {
                QLogger.LogError(string.Format("Error in refreshing token - {0}", errorMsg));
                tokens = new OauthTokens { status = AuthStatus.Failed };
            }
            return tokens;
        }

        /// <summary>
        /// Needs both LIME_SUCCESS and non-empty JSON. The tokens are returned but not installed,
        /// so the caller must still call SetAccessToken.
        /// </summary>
        public OauthTokens GetWebClientOauthToken()
        {
            StringBuilder accessTokenJson = new StringBuilder(4095);
            StringBuilder errorMsg = new StringBuilder(4095);
            PelsaNix.LIME.LimeReturnCodes ret = PelsaNix.LIME.LimeWebClientAPI.GetToken(accessTokenJson, accessTokenJson.Capacity, errorMsg, errorMsg.Capacity);
            if (ret == PelsaNix.LIME.LimeReturnCodes.LIME_SUCCESS && !String.IsNullOrEmpty(accessTokenJson.ToString()))
            {
                try
                {
                    // If the JSON is the literal null, reading user_name throws, and the catch
                    // below turns that into a Failed result like any other parse error.
                    var webClientTokens = JsonConvert.DeserializeObject<WebClientToken>(accessTokenJson.ToString());
                    var tokens = new OauthTokens
                    {
                        username = webClientTokens.user_name,
                        accessToken = webClientTokens.access_token,
                        refreshToken = webClientTokens.refresh_token,
                        status = AuthStatus.Success
                    };
                    return tokens;
                }
                catch (Exception ex)
                {
                    QLogger.Log("Exception while parsing token details" + ex.Message);
                }
            }
            else
            {
                QLogger.Log(string.Format("Error in fetching token - {0}", errorMsg));
            }
            return new OauthTokens { status = AuthStatus.Failed };
        }

        /// <summary>
        /// Never throws for network errors: an exception yields respCode 503 and a fixed message.
        /// Otherwise a 2xx or 400 keeps the body and any other status keeps the reason phrase. A
        /// 403 whose body contains invalid_token also sets HasInvalidToken, but a 401 never does.
        /// </summary>
        public async Task<SessionResponse> SendGetReq(string command)
        {
            SessionResponse resp = new SessionResponse();
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Request start#############################");
            sb.AppendLine("Command: " + command);

            try
            {
                HttpResponseMessage response = await mHttpClient.GetAsync(command);
                // The body is read before the status check so it can be searched for invalid_token
                // and logged even for error statuses.
                string jsonString = await response.Content.ReadAsStringAsync();
                resp.parseHttpResponse(response);

                if (resp.IsExpectedStatusCode)
                {
                    resp.respStr = await response.Content.ReadAsStringAsync();
                }
                else
                {
                    if (resp.respCode == (int)HttpStatusCode.Forbidden && jsonString.Contains("invalid_token"))
                    {
                        resp.HasInvalidToken = true;
                    }
                    resp.respStr = response.ReasonPhrase;
                }
                sb.AppendLine(GetReqRespHeadersString(mHttpClient, response, jsonString));
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Connection failure in SendGetReq");
                sb.AppendLine("Connection failure in SendGetReq");
                resp.respStr = "Failed sending request";
                resp.respCode = (int)HttpStatusCode.ServiceUnavailable;
            }

            sb.AppendLine("Request End----------------------------------------");
            // Skips the debug log for exactly catalog?OS=Windows and for any command containing
            // entitlements; catalog queries with a different OS value are still logged.
            if (command != "catalog?OS=Windows" && !command.Contains("entitlements"))
            {
                LogDebug(sb);
            }
            return resp;
        }
       

        /// <summary>
        /// Same flow as SendGetReq, but sends payload as a UTF-8 JSON body and always writes the
        /// debug log.
        /// </summary>
        public async Task<SessionResponse> SendPutReq(string command, string payload)
        {
            SessionResponse resp = new SessionResponse();
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Request start#############################");
            sb.AppendLine("Coommand: " + command);

            try
            {
                // A null payload makes StringContent throw, and the catch reports that as a 503
                // failure rather than an exception.
                var httpContent = new StringContent(payload, Encoding.UTF8, "application/json");
                HttpResponseMessage response = await mHttpClient.PutAsync(command, httpContent);
                string jsonString = await response.Content.ReadAsStringAsync();
                resp.parseHttpResponse(response);

                if (resp.IsExpectedStatusCode)
                {
                    resp.respStr = await response.Content.ReadAsStringAsync();
                }
                else
                {
                    if (resp.respCode == (int)HttpStatusCode.Forbidden && jsonString.Contains("invalid_token"))
                    {
                        resp.HasInvalidToken = true;
                    }
                    resp.respStr = response.ReasonPhrase;
                }

                sb.AppendLine(GetReqRespHeadersString(mHttpClient, response, jsonString));

            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Connection failure in SendPutReq");
                sb.AppendLine("Connection failure in SendPutReq");
                resp.respStr = "Failed sending request";
                resp.respCode = (int)HttpStatusCode.ServiceUnavailable;

            }
            sb.AppendLine("Request End----------------------------------------");

            LogDebug(sb);

            return resp;
        }

        /// <summary>
        /// Same flow as SendPutReq, using POST.
        /// </summary>
        public async Task<SessionResponse> SendPostReq(string command, string payload)
        {
            SessionResponse resp = new SessionResponse();
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Request start#############################");
            sb.AppendLine("Coommand: " + command);

            try
            {
                var httpContent = new StringContent(payload, Encoding.UTF8, "application/json");
                HttpResponseMessage response = await mHttpClient.PostAsync(command, httpContent);
                string jsonString = await response.Content.ReadAsStringAsync();
                resp.parseHttpResponse(response);

                if (resp.IsExpectedStatusCode)
                {
                    resp.respStr = await response.Content.ReadAsStringAsync();
                }
                else
                {
                    if (resp.respCode == (int)HttpStatusCode.Forbidden && jsonString.Contains("invalid_token"))
                    {
                        resp.HasInvalidToken = true;
                    }
                    resp.respStr = response.ReasonPhrase;
                }
                sb.AppendLine(GetReqRespHeadersString(mHttpClient, response, jsonString));
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Connection failure in SendPostReq");
                sb.AppendLine("Connection failure in SendPutReq");
                resp.respStr = "Failed sending request";
                resp.respCode = (int)HttpStatusCode.ServiceUnavailable;

            }
            sb.AppendLine("Request End----------------------------------------");

            LogDebug(sb);

            return resp;
        }

        /// <summary>
        /// Builds the request and response block for the debug log. A formatting failure is logged
        /// and returns whatever lines were built so far, so it never fails the request.
        /// </summary>
        static string GetReqRespHeadersString(HttpClient httpClient, HttpResponseMessage response, string jsonString)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.AppendLine("Request Headers: " + Newtonsoft.Json.JsonConvert.SerializeObject(GetLoggableHeaders(httpClient.DefaultRequestHeaders)));
                sb.AppendLine(string.Format("Default Response Headers: {0}", response.Headers));
                sb.AppendLine("Response Headers: " + Newtonsoft.Json.JsonConvert.SerializeObject(new { response.StatusCode, response.ReasonPhrase, response.Version, Headers = GetLoggableHeaders(response.Headers) }));
                sb.AppendLine("Response Content: " + jsonString);
            }
            catch(Exception e)
            {
                QLogger.LogException(e, "Unable to create log message after getting http request response");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Copies headers into a dictionary and replaces with *** the value of Authorization and of
        /// any header whose name contains Secret in any case; for example, X-OBVIRO-ClientSecret is
        /// masked while X-OBVIRO-ClientId keeps its value. Multiple values are joined with commas,
        /// and null input gives an empty dictionary.
        /// </summary>
        static Dictionary<string, string> GetLoggableHeaders(HttpHeaders headers)
        {
            var result = new Dictionary<string, string>();
            if (headers == null)
            {
                return result;
            }
            foreach (var header in headers)
            {
                bool isSecret = header.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase)
                    || header.Key.IndexOf("Secret", StringComparison.OrdinalIgnoreCase) >= 0;
                result[header.Key] = isSecret ? "***" : string.Join(",", header.Value);
            }
            return result;
        }

        /// <summary>
        /// Reads DebugLevel from the service key under HKLM on every call and logs only when it
        /// parses as an integer of 3 or more. A missing, non-numeric or lower value, such as 2,
        /// writes nothing, and registry errors are logged instead of thrown.
        /// </summary>
        void LogDebug(StringBuilder sb)
        {
            try
            {
                string registryHKLMpath = "SYSTEM\\CurrentControlSet\\Services\\BRIVETORService";
                string registryHKLMKey = "DebugLevel";
                string loglevel = RegistryHelper.HKLMreadValue(registryHKLMpath, registryHKLMKey);
                int logLevel;
                if(int.TryParse(loglevel, out logLevel) && logLevel >= 3)
                {
                    QLogger.LogDebug(sb.ToString());
                }
            }
            catch (Exception ex)
            {
                QLogger.LogException(ex, "Error Logging rest calls");
            }
        }
    }
}
