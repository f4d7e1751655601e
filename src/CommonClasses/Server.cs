using CommonClasses.APIClasses;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace CommonClasses
{
    /// <summary>
    /// The HTTP client of the jalvotia service at the options' address. It keeps the session it
    /// signs in with.
    /// </summary>
    public class Server
    {
        public string address = JalvotiaOptions.Load().General.serverType;
        public string session;

        /// <summary>
        /// True when the server knows the user: the session is kept.
        /// </summary>
        public bool SignIn(string userName, string password)
        {
            string answer = Send("POST", "/api/signin", JsonConvert.SerializeObject(new { user = userName, password = password }));
            session = answer == null ? null : (string)JObject.Parse(answer)["session"];
            return session != null;
        }

        /// <summary>
        /// The latest add-in version for the CAD system, or null when the server can't be reached.
        /// </summary>
        public string GetLatestVersion(CadSystem cadSystem)
        {
            string answer = Send("GET", "/api/version/" + cadSystem, null);
            return answer == null ? null : (string)JObject.Parse(answer)["version"];
        }

        /// <summary>
        /// The user's projects, or null when the session is refused.
        /// </summary>
        public List<cProject> GetProjects()
        {
            string answer = Send("GET", "/api/projects", null);
            return answer == null ? null : JsonConvert.DeserializeObject<List<cProject>>(answer);
        }

        /// <summary>
        /// Sends the zip to the project, or to the toolbox when projectId is "". True when taken.
        /// </summary>
        public bool Upload(string zipFile, string projectId)
        {
            return Send("POST", "/api/upload?project=" + WebUtility.UrlEncode(projectId), File.ReadAllBytes(zipFile)) != null;
        }

        /// <summary>
        /// Ends the session at the server and forgets it.
        /// </summary>
        public void Logout()
        {
            if (session != null)
                Send("POST", "/api/logout", "");
            session = null;
        }

        /// <summary>
        /// The answer's text, or null when the server can't be reached or refuses the request.
        /// </summary>
        private string Send(string method, string path, object body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address + path);
            request.Method = method;
            if (session != null)
                request.Headers["Session"] = session;
            try
            {
                if (body != null)
                {
                    byte[] bytes = body as byte[] ?? Encoding.UTF8.GetBytes((string)body);
                    using (Stream stream = request.GetRequestStream())
                        stream.Write(bytes, 0, bytes.Length);
                }
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    return reader.ReadToEnd();
            }
            catch (WebException)
            {
                return null;
            }
        }
    }
}
