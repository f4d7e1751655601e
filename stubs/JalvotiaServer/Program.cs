// Stand-in for the jalvotia web service: a small working server (HttpListener on localhost) with the
// calls the add-in makes. Users, projects and the latest add-in versions come from its data file;
// uploads are kept as zips in its store folder, one folder per project and one for the toolbox.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace JalvotiaServer
{
    public class Program
    {
        public string dataFile;
        public string storeFolder;

        private HttpListener listener = new HttpListener();
        private Dictionary<string, string> usersBySession = new Dictionary<string, string>();

        /// <summary>
        /// JalvotiaServer.exe PORT [DATAFILE] [STOREFOLDER]; by default data.json and store/ beside it.
        /// </summary>
        public static void Main(string[] args)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            Start(int.Parse(args[0]), args.Length > 1 ? args[1] : Path.Combine(folder, "data.json"), args.Length > 2 ? args[2] : Path.Combine(folder, "store"));
            Console.WriteLine("jalvotia stand-in listening on http://localhost:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static Program Start(int port, string dataFile, string storeFolder)
        {
            Program server = new Program() { dataFile = dataFile, storeFolder = storeFolder };
            server.listener.Prefixes.Add("http://localhost:" + port + "/");
            server.listener.Start();
            new Thread(server.Serve) { IsBackground = true }.Start();
            return server;
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = listener.GetContext();
                int status = 200;
                string answer;
                try
                {
                    answer = Answer(context.Request, ref status);
                }
                catch (Exception ex)
                {
                    status = 500;
                    answer = ex.Message;
                }
                byte[] bytes = Encoding.UTF8.GetBytes(answer ?? "");
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private string Answer(HttpListenerRequest request, ref int status)
        {
            JObject data = JObject.Parse(File.ReadAllText(dataFile));
            string path = request.Url.AbsolutePath;
            string session = request.Headers["Session"] ?? "";
            string user;
            usersBySession.TryGetValue(session, out user);
            JToken account = data["users"].FirstOrDefault(u => (string)u["user"] == user);

            if (path == "/api/signin")
            {
                JObject signIn = JObject.Parse(new StreamReader(request.InputStream).ReadToEnd());
                account = data["users"].FirstOrDefault(u => (string)u["user"] == (string)signIn["user"] && (string)u["password"] == (string)signIn["password"]);
                if (account == null)
                    return Refuse(ref status, 401);
                session = Guid.NewGuid().ToString();
                usersBySession[session] = (string)account["user"];
                return JsonConvert.SerializeObject(new { session = session });
            }
            if (path == "/api/logout")
            {
                usersBySession.Remove(session);
                return "";
            }
            if (path.StartsWith("/api/version/"))
            {
                return JsonConvert.SerializeObject(new { version = (string)data["latest"][path.Substring("/api/version/".Length)] });
            }
            if (path == "/api/projects")
            {
                return account == null ? Refuse(ref status, 401) : account["projects"].ToString();
            }
            if (path == "/api/upload")
            {
                string project = request.QueryString["project"] ?? "";
                if (account == null)
                    return Refuse(ref status, 401);
                if (project != "" && !account["projects"].Any(p => (string)p["id"] == project))
                    return Refuse(ref status, 404);
                string folder = Path.Combine(storeFolder, project == "" ? "toolbox" : project);
                Directory.CreateDirectory(folder);
                using (FileStream file = File.Create(Path.Combine(folder, DateTime.Now.Ticks + ".zip")))
                    request.InputStream.CopyTo(file);
                return "";
            }
            if (path == "/dashboard")
                return Page("Dashboard", Path.Combine(storeFolder, "toolbox"));
            if (path.StartsWith("/editor/"))
                return Page("Editor", Path.Combine(storeFolder, path.Substring("/editor/".Length)));
            return Refuse(ref status, 404);
        }

        private static string Refuse(ref int status, int code)
        {
            status = code;
            return "";
        }

        /// <summary>
        /// Lists each upload in the folder: the root's name, then the name of every version.
        /// </summary>
        private static string Page(string title, string folder)
        {
            StringBuilder page = new StringBuilder("<html><body><h1>jalvotia " + title + "</h1>");
            foreach (string zipFile in Directory.Exists(folder) ? Directory.GetFiles(folder, "*.zip").OrderBy(f => f) : Enumerable.Empty<string>())
            {
                using (ZipArchive zip = new ZipArchive(File.OpenRead(zipFile)))
                using (StreamReader reader = new StreamReader(zip.GetEntry("model.json").Open()))
                {
                    JObject model = JObject.Parse(reader.ReadToEnd());
                    page.Append("<h2>" + WebUtility.HtmlEncode((string)model["rootReference"]["name"]) + "</h2><ul>");
                    foreach (JProperty version in model["rootVersions"])
                        page.Append("<li>" + WebUtility.HtmlEncode((string)version.Value["versionName"]) + "</li>");
                    page.Append("</ul>");
                }
            }
            return page.Append("</body></html>").ToString();
        }
    }
}
