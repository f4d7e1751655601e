// Stand-in for Solid Edge (SolidEdgeFramework): not the CAD system, only the members that the
// add-in and the example call. Documents are read from the text models that README describes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SolidEdgeFramework
{
    public class Application
    {
        public object ActiveDocument;
        public object ActiveWindow;
        /// <summary>
        /// A fixed version string in this stub, whereas Solid Edge reports the installed release.
        /// </summary>
        public string Version = "226.00";
        public string StatusBar = "";

        private Dictionary<string, Document> documents = new Dictionary<string, Document>();

        /// <summary>
        /// The host's File Open: the model becomes the active document in a new window.
        /// </summary>
        public object Open(string fileName)
        {
            ActiveDocument = Load(fileName);
            ActiveWindow = new Window() { View = new View() { application = this } };
            return ActiveDocument;
        }

        /// <summary>
        /// Reads a .par or .asm text model; a file opened twice is one document.
        /// </summary>
        internal Document Load(string fileName)
        {
            string path = System.IO.Path.GetFullPath(fileName);
            Document doc;
            if (documents.TryGetValue(path, out doc))
                return doc;

            var assembly = path.ToLower().EndsWith(".asm") ? new SolidEdgeAssembly.AssemblyDocument() : null;
            doc = assembly ?? (Document)new SolidEdgePart.PartDocument();
            documents.Add(path, doc);
            doc.Name = System.IO.Path.GetFileName(path);
            doc.Path = path;
            doc.Application = this;
            doc.SummaryInfo = new SummaryInfo() { CreateDate = File.GetCreationTime(path) };
            Properties custom = new Properties() { Name = "Custom" };
            doc.Properties = new PropertySets() { custom };

            foreach (string line in File.ReadAllLines(path))
            {
                string[] words = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                bool hidden = words.Last() == "hidden";
                if (words[0] == "property")
                {
                    custom.Add(new Property() { Name = words[1], Value = string.Join(" ", words.Skip(2)) });
                }
                else if (words[0] == "box")
                {
                    double[] v = words.Skip(1).Take(9).Select(w => double.Parse(w, CultureInfo.InvariantCulture)).ToArray();
                    doc.AddBody(new SolidEdgeGeometry.Body(v, !hidden));
                }
                else if (words[0] == "occurrence" && assembly != null)
                {
                    Document occDoc = Load(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), words[1]));
                    int count = assembly.Occurrences.Count(o => o.OccurrenceDocument == occDoc) + 1;
                    assembly.Occurrences.Add(new SolidEdgeAssembly.Occurrence()
                    {
                        Name = words[1] + ":" + count,
                        OccurrenceDocument = occDoc,
                        Subassembly = occDoc is SolidEdgeAssembly.AssemblyDocument,
                        Visible = !hidden,
                        Application = this,
                        offset = words.Skip(2).Take(3).Select(w => double.Parse(w, CultureInfo.InvariantCulture)).ToArray()
                    });
                }
            }
            return doc;
        }
    }

    /// <summary>
    /// What the part and assembly documents share.
    /// </summary>
    public abstract class Document
    {
        public string Name;
        public string Path;
        public PropertySets Properties;
        public SummaryInfo SummaryInfo;
        public Application Application;

        internal abstract void AddBody(SolidEdgeGeometry.Body body);

        /// <summary>
        /// Every box of the model, placed by the given offset, as min x, y, z then max x, y, z.
        /// </summary>
        internal abstract IEnumerable<double[]> Boxes(double[] offset);

        internal double[] Range()
        {
            List<double[]> boxes = Boxes(new double[3]).ToList();
            double[] range = new double[6];
            for (int i = 0; i < 3 && boxes.Count > 0; i++)
            {
                range[i] = boxes.Min(b => b[i]);
                range[i + 3] = boxes.Max(b => b[i + 3]);
            }
            return range;
        }
    }

    public class Window
    {
        public View View;
    }

    public class View
    {
        internal Application application;

        /// <summary>
        /// Gives the same camera whatever the window shows, unlike Solid Edge, which returns the
        /// view's current eye, target, up vector and scale.
        /// </summary>
        public void GetCamera(out double eyeX, out double eyeY, out double eyeZ, out double targetX, out double targetY, out double targetZ, out double upVectorX, out double upVectorY, out double upVectorZ, out bool isMetric, out double scalarDimension)
        {
            // The host's default (isometric) view: Z is up.
            eyeX = eyeY = eyeZ = 1;
            targetX = targetY = targetZ = 0;
            upVectorX = upVectorY = 0;
            upVectorZ = 1;
            isMetric = true;
            scalarDimension = 1;
        }

        public void GetModelRange(out double minX, out double minY, out double minZ, out double maxX, out double maxY, out double maxZ)
        {
            double[] range = ((Document)application.ActiveDocument).Range();
            minX = range[0];
            minY = range[1];
            minZ = range[2];
            maxX = range[3];
            maxY = range[4];
            maxZ = range[5];
        }
    }

    public class PropertySets : List<Properties>
    {
    }

    public class Properties : List<Property>
    {
        public string Name;
    }

    public class Property
    {
        public string Name;
        public object Value;
    }

    public class SummaryInfo
    {
        public object CreateDate;
    }
}
