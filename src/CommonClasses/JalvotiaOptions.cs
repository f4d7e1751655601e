using CommonClasses.APIClasses;
using System;
using System.IO;
using System.Xml.Serialization;

namespace CommonClasses
{
    /// <summary>
    /// The user's options: options.xml in a jalvotia folder of the user's application-data folder.
    /// </summary>
    public class JalvotiaOptions
    {
        public General General = new General();
        public MeshQuality MeshQuality = new MeshQuality();

        /// <summary>
        /// The project to upload to; null uploads to the toolbox.
        /// </summary>
        public cProject Project;

        private static string FileName()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "jalvotia", "options.xml");
        }

        /// <summary>
        /// The options file, or the defaults when there is none.
        /// </summary>
        public static JalvotiaOptions Load()
        {
            if (!File.Exists(FileName()))
                return new JalvotiaOptions();

            using (FileStream stream = File.OpenRead(FileName()))
            {
                return (JalvotiaOptions)new XmlSerializer(typeof(JalvotiaOptions)).Deserialize(stream);
            }
        }
    }

    public class General
    {
        /// <summary>
        /// The server's address.
        /// </summary>
        public string serverType = "https://jalvotia.example";
        public string userName = "";
        public string password = "";
        public string meshFolder = Path.Combine(Path.GetTempPath(), "jalvotia");
        public bool deleteTempFiles = true;
        public bool centrePartOrigins = false;
        public bool centreBodyOrigins = false;
        public bool includeProperties = true;
    }

    public class MeshQuality
    {
        public bool UseScreenQuality = false;

        /// <summary>
        /// The meshing tolerance in millimetres.
        /// </summary>
        public double Tolerance = 0.1;
        public bool MultiBodyAsAssembly = false;
        public bool IncludeHiddenItems = false;

        /// <summary>
        /// The largest side, in millimetres, that an upload is scaled down to; 0 leaves it as it is.
        /// </summary>
        public double LargestDimension = 0;

        /// <summary>
        /// The tolerance in metres, Solid Edge's unit.
        /// </summary>
        public double getSolidEdgeTolerance()
        {
            return Tolerance / 1000;
        }
    }
}
