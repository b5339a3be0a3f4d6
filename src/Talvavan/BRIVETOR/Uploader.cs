/*
 * Sends a file's whole contents as the body of an HTTP PUT through one static HttpClient, whose
 * default headers carry the bearer token set by SetAccessToken.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Talvavan.BRIVETOR
{
    public static class Uploader
    {
        static HttpClient mTeleHttpClient = new HttpClient();

        public static async Task<bool> UploadFile(string url, string fileName, long maxFilesize = -1)
        {
            try
            {
                // The file is read fully into memory. A missing file or a network failure is
                // logged and reported as false, as is any non-success status.
                ByteArrayContent fileContent = new ByteArrayContent(File.ReadAllBytes(fileName));
                HttpResponseMessage response = await mTeleHttpClient.PutAsync(url, fileContent);
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                QLogger.LogException(ex, "Connection failure in SendPutReq");
            }
            return false;
        }

        public static void SetAccessToken(string accessToken)
        {
            try
            {
                mTeleHttpClient.DefaultRequestHeaders.Clear();
                mTeleHttpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);
            }
            catch (Exception ex)
            {
                QLogger.LogException(ex, "Exception in SetAccessToken ");
            }
        }
    }
}
