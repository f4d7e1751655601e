using CommonClasses.APIClasses;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace CommonClasses
{
    /// <summary>
    /// A node of the model tree: the reference that places it and its children.
    /// </summary>
    public class cPartOrAssembly
    {
        public cReference rootReference;
        public List<cPartOrAssembly> children;

        public void AddChild(cPartOrAssembly child)
        {
            if (children == null)
                children = new List<cPartOrAssembly>();
            children.Add(child);
        }

        /// <summary>
        /// The first node, this one or below it, whose reference points at the version; else null.
        /// </summary>
        public cPartOrAssembly GetComponentFromVersionId(string versionId)
        {
            if (rootReference != null && rootReference.childVersionId == versionId)
                return this;

            if (children != null)
            {
                foreach (cPartOrAssembly child in children)
                {
                    cPartOrAssembly found = child.GetComponentFromVersionId(versionId);
                    if (found != null)
                        return found;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// The uploaded model: the tree, and every version it references keyed by version id.
    /// </summary>
    public class cRootPartOrAssembly : cPartOrAssembly
    {
        public string id;
        public double[] upAxis;
        public Dictionary<string, cRootVersion> rootVersions = new Dictionary<string, cRootVersion>();
        public Dictionary<string, string> customProperties = new Dictionary<string, string>();

        private Dictionary<string, string> versionIdsByCadId = new Dictionary<string, string>();
        private Dictionary<string, List<cPartOrAssembly>> rootChildren = new Dictionary<string, List<cPartOrAssembly>>();

        /// <summary>
        /// A cad id already added returns its existing version, so repeated occurrences share one.
        /// </summary>
        public cRootVersion AddRootVersion(string name, double[] boundingBox, string cadId)
        {
            string versionId;
            if (versionIdsByCadId.TryGetValue(cadId, out versionId))
                return rootVersions[versionId];

            cRootVersion version = new cRootVersion() { versionId = Guid.NewGuid().ToString(), versionName = name, versionBoundingBox = boundingBox };
            versionIdsByCadId.Add(cadId, version.versionId);
            rootVersions.Add(version.versionId, version);
            return version;
        }

        public cRootVersion AddRootVersion(string name, double[] boundingBox, string cadId, string checksum, bool isAssembly, string cadSystem)
        {
            cRootVersion version = AddRootVersion(name, boundingBox, cadId);
            version.versionCadId = cadId;
            version.versionCadChecksum = checksum;
            version.versionIsAssembly = isAssembly;
            version.versionCadSystem = cadSystem;
            return version;
        }

        /// <summary>
        /// Records a property's name and type; a name already there keeps its type unless overwrite.
        /// </summary>
        public void AddCustomProperty(string name, string type, bool overwrite)
        {
            if (overwrite || !customProperties.ContainsKey(name))
                customProperties[name] = type;
        }

        public void SetUpAxis(double x, double y, double z)
        {
            upAxis = new double[] { x, y, z };
        }

        /// <summary>
        /// 1 when largestDimension is 0 or the root box's largest side is not above it, else the
        /// factor that brings that side to largestDimension.
        /// </summary>
        public double GetScaleFactor(double largestDimension)
        {
            double[] box = rootVersions[rootReference.childVersionId].versionBoundingBox;
            double largest = Math.Max(box[3] - box[0], Math.Max(box[4] - box[1], box[5] - box[2]));
            if (largestDimension == 0 || largest <= largestDimension)
                return 1;
            return largestDimension / largest;
        }

        /// <summary>
        /// The children remembered for the component's version, or null.
        /// </summary>
        public List<cPartOrAssembly> GetRootChildren(cPartOrAssembly component)
        {
            List<cPartOrAssembly> children;
            rootChildren.TryGetValue(component.rootReference.childVersionId, out children);
            return children;
        }

        public void AddRootChildren(cPartOrAssembly component)
        {
            rootChildren[component.rootReference.childVersionId] = component.children;
        }

        /// <summary>
        /// Deletes the files that meshing wrote to the folder for this model's versions.
        /// </summary>
        public void CleanUp(string folder)
        {
            foreach (string versionId in rootVersions.Keys)
            {
                File.Delete(Path.Combine(folder, versionId + ".obj"));
                File.Delete(Path.Combine(folder, versionId + ".drc"));
            }
        }

        /// <summary>
        /// Writes the tree and versions as model.json in a zip in the folder and, with upload, sends
        /// it to the project, or to the toolbox when projectId is "". True when the server took it.
        /// zipName defaults to the root id.
        /// </summary>
        public bool ToZip(string folder, Server server, bool upload, string projectId, string zipName, bool deleteTempFiles, bool indented, List<cProject> projectList, bool overwrite, int retries)
        {
            Directory.CreateDirectory(folder);
            string zipFile = Path.Combine(folder, (zipName ?? id) + ".zip");
            using (ZipArchive zip = new ZipArchive(File.Create(zipFile), ZipArchiveMode.Create))
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry("model.json").Open()))
            {
                writer.Write(JsonConvert.SerializeObject(this, indented ? Formatting.Indented : Formatting.None));
            }

            bool uploaded = upload && server.Upload(zipFile, projectId);
            if (deleteTempFiles)
                File.Delete(zipFile);
            return uploaded;
        }
    }

    public class cRootVersion
    {
        public string versionId;
        public string versionName;
        public double[] versionBoundingBox;
        public string versionCadId;
        public string versionCadChecksum;
        public string versionCadSystem;
        public bool versionIsAssembly;
        public Dictionary<string, object> versionProperties;
        public string versionDracoData;
        public Dictionary<string, cColour> versionColours;
        public string versionCentreOfMass;
        public double versionVolume;
        public double versionSurfaceArea;
    }

    /// <summary>
    /// Places a child version under a parent version.
    /// </summary>
    public class cReference
    {
        public string parentVersionId;
        public string childVersionId;
        public string transform;
        public string name;
        public int order;
        public string description;
        public bool hidden;
        public string displayName;

        public cReference(string parentVersionId, string childVersionId, string transform, string name)
            : this(parentVersionId, childVersionId, transform, name, 0, "", false, name)
        {
        }

        public cReference(string parentVersionId, string childVersionId, string transform, string name, int order, string description, bool hidden, string displayName)
        {
            this.parentVersionId = parentVersionId;
            this.childVersionId = childVersionId;
            this.transform = transform;
            this.name = name;
            this.order = order;
            this.description = description;
            this.hidden = hidden;
            this.displayName = displayName;
        }
    }
}
