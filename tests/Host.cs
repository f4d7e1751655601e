using CommonClasses;
using IxsaRa;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxsaRa.Tests
{
    /// <summary>
    /// Does the host's part for the tests: the server stand-in on a free port, options pointing at
    /// it, a model opened in the Solid Edge stand-in and the add-in connected to it.
    /// </summary>
    public static class Host
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "ixsara-tests-" + Guid.NewGuid());
        public static readonly string DataFile = Path.Combine(Folder, "data.json");
        public static readonly string Url;

        static Host()
        {
            Directory.CreateDirectory(Folder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"), DataFile);
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            JalvotiaServer.Program.Start(port, DataFile, Path.Combine(Folder, "store"));
            Url = "http://localhost:" + port;
        }

        /// <summary>
        /// Fresh options that sign in as the data file's demo user, and a new session.
        /// </summary>
        public static JalvotiaOptions Reset()
        {
            JalvotiaOptions options = new JalvotiaOptions();
            options.General.serverType = Url;
            options.General.userName = "demo";
            options.General.password = "demo";
            options.General.meshFolder = Path.Combine(Folder, "mesh");
            seFunctions.Options = options;
            seFunctions.server = new Server() { address = Url };
            seFunctions.ConversionFactor = 1000;
            return options;
        }

        public static AddIn Connect(string model)
        {
            SolidEdgeFramework.Application application = new SolidEdgeFramework.Application();
            if (model != null)
                application.Open(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "model", model));
            AddIn addIn = new AddIn();
            addIn.OnConnection(application);
            return addIn;
        }

        /// <summary>
        /// Answers the next modal box with the result, from a timer that runs inside its loop.
        /// </summary>
        public static void Answer(DialogResult result)
        {
            OnTick(timer =>
            {
                Form box = System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                if (box != null)
                {
                    timer.Stop();
                    box.DialogResult = result;
                }
            });
        }

        public static void OnTick(Action<Timer> action)
        {
            Timer timer = new Timer() { Interval = 1 };
            timer.Tick += (sender, e) => action(timer);
            timer.Start();
        }

        /// <summary>
        /// The zips the server keeps for the project ("toolbox" for the toolbox).
        /// </summary>
        public static string[] Uploads(string project)
        {
            string folder = Path.Combine(Folder, "store", project);
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.zip").OrderBy(f => f).ToArray() : new string[0];
        }

        public static JObject ReadModel(string zipFile)
        {
            using (ZipArchive zip = new ZipArchive(File.OpenRead(zipFile)))
            using (StreamReader reader = new StreamReader(zip.GetEntry("model.json").Open()))
            {
                return JObject.Parse(reader.ReadToEnd());
            }
        }
    }
}
