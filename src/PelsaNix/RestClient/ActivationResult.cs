/*
 * Carries an activation outcome as a numeric code and text; with no arguments it holds code 1 and
 * "Request Failed".
 */
namespace PelsaNix.RestClient
{
	public class ActivationResult
	{
		public int resultCode
		{
			get;
			set;
		}

		public string resultStr
		{
			get;
			set;
		}

		public ActivationResult(int code = 1, string str = "Request Failed")
		{
			resultCode = code;
			resultStr = str;
		}
    }
}
