/*
 * Gathers program output either for direct console printing or, in JSON mode, for a single JSON
 * document written at the end of a run. All state is held in static fields shared by the whole
 * process: the JSON flag, a list of printed lines, and a dictionary holding "messages" and
 * "commands" lists. InitializeJsonOutput must run once before anything is added, because the other
 * methods index both keys directly. A second call throws, because Dictionary.Add rejects a
 * duplicate key. PrintBRIVETORJsoResponse wraps everything with the result code and the log path.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace PelsaNix
{
    public class BRIVETORResponseInfo
    {
        public int returnCode { get; set; }
        public string returnMessage { get; set; }
        public string logPath { get; set; }
        public Dictionary<string, List<string>> returnInfo { get; set; }
        /// <summary>
        /// Appends consoleOutput to the list already stored under info["messages"], so the caller's
        /// list is changed in place. A missing "messages" key throws KeyNotFoundException.
        /// returnMessage is the enum member's name, so ResultCode.OK gives "OK" beside its numeric
        /// value.
        /// </summary>
        public BRIVETORResponseInfo(ResultCode retCode, List<string> consoleOutput, string logPath, Dictionary<string, List<string>> info)
        {
            returnCode = (int)retCode;
            returnMessage = retCode.ToString();
            this.logPath = logPath;
            this.returnInfo = info;
            info["messages"].AddRange(consoleOutput);
        }
    }

    public class BRIVETORJsonResponse
    {
        static bool isJson = false;
        static List<string> messageList = new List<string>();
        static Dictionary<string, List<string>> info = new Dictionary<string, List<string>>();

        public static void SetJson(bool jsonFlag)
        {
            isJson = jsonFlag;
        }

        public static void InitializeJsonOutput()
        {
            info.Add("messages", new List<string>());
            info.Add("commands", new List<string>());
        }

        public static List<string> GetJsonResponseInfoMessage()
        {
            foreach (string respMsg in info["messages"])
            {
                QLogger.Log("Content {0}",respMsg);
            }
            return info["messages"];
        }

        /// <summary>
        /// Copies the messages and commands from a child process's JSON output into the shared
        /// lists; message text goes through the newline split in AddresultInfoMessage. If
        /// deserialization gives null, or any exception occurs (such as malformed JSON or a missing
        /// key), a newline followed by the name of exitCode is added instead.
        /// </summary>
        public static void ParseJsonStdoutAddMessageList(string stdOut, ResultCode exitCode)
        {
            try
            {
                BRIVETORResponseInfo respObj = JsonConvert.DeserializeObject<BRIVETORResponseInfo>(stdOut);
                // DeserializeObject gives null for input such as the JSON literal null.
                if (respObj != null)
                {
                    foreach (string val in respObj.returnInfo["messages"])
                    {
                        AddresultInfoMessage(val);
                    }

                    foreach (string val in respObj.returnInfo["commands"])
                    {
                        AddresultInfoCommand(val);
                    }
                }
                else
                {
                    QLogger.Log("Unable to Parse the Json Output {0}", stdOut);
                    AddresultInfoMessage("\n"+exitCode.ToString()); //To print the resultcode in case of failure. Passing result code as Newline as there is no way to detect blank messages in JSON
                }
               
            }
            catch (Exception ex)
            {
                QLogger.LogException(ex);
                AddresultInfoMessage("\n"+exitCode.ToString());
            }
        }

        public static void AddresultInfoMessage(string values)
        {
            // StringSplitOptions.None keeps empty pieces. For example, "a" + NewLine + NewLine +
            // "b" adds three entries: "a", an empty string and "b".
            foreach (string result in values.Split(new[] { Environment.NewLine }, StringSplitOptions.None))
            {
                info["messages"].Add(result);
                
            }
        }

        public static void AddresultInfoCommand(string values)
        {
            info["commands"].Add(values);
        }


        public static void WriteLine(String message)
        {
            PrintMessage(message);
        }

        public static void PrintMessage(String message)
        {

            // Lines buffered here reach the "messages" list only when PrintBRIVETORJsoResponse
            // builds the response.
            if (isJson)
            {
                messageList.Add(message);
            }
            else
            {
                Console.WriteLine(message);
            }

        }

        /// <summary>
        /// Prints nothing unless JSON mode is on. In JSON mode it serializes the gathered state and
        /// writes it out line by line. Any exception is only logged, so in that case no JSON
        /// reaches the console.
        /// </summary>
        public static void PrintBRIVETORJsoResponse(ResultCode returnCode)
        {

            try
            {
                if (isJson)
                {
                    BRIVETORResponseInfo retInfo = new BRIVETORResponseInfo(returnCode, messageList, QLogger.CurrentLogFile, info);
                    string responseMessage = Util.SerialzeObjectIgnoringNull(retInfo);

                    string[] responseList = responseMessage.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
                    foreach (string responseMsg in responseList)
                    {
                        Console.WriteLine(responseMsg);
                    }
                }

            }
            catch (Exception)
            {
                QLogger.Log("Exception while parsing the Json output");
            }
        }



    }
}
