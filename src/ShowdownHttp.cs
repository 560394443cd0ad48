using System.Text;
using UnityEngine.Networking;

namespace Showdown31
{
    /// <summary>
    /// Builds the requests of every server client: the configured base URL plus the path, a JSON
    /// body when one is given and the access token as a Bearer header.
    /// </summary>
    public static class ShowdownHttp
    {
        public static UnityWebRequest Create(ShowdownAccountConfig config, string method, string path, string json, string token)
        {
            var request = new UnityWebRequest(config.NormalizedApiBaseUrl + path, method);
            request.downloadHandler = new DownloadHandlerBuffer();
            if (json != null)
            {
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                request.SetRequestHeader("Content-Type", "application/json");
            }
            if (!string.IsNullOrWhiteSpace(token)) request.SetRequestHeader("Authorization", "Bearer " + token);
            request.timeout = config.RequestTimeoutSeconds;
            return request;
        }
    }
}
