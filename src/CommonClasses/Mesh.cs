/*
 * Holds triangulated meshes and turns one into Draco data. A cObj owns a cGeometry of vertices,
 * normals and UVs, and cMaterials whose entries each keep a colour and the triangles drawn in it.
 * Faces point into the geometry lists by 1-based index, so those lists must be complete and in
 * final order before ToDraco runs. ToDraco writes the lists as OBJ text, then the faces material
 * by material, runs an external encoder on that file and stores the encoded bytes and the colours
 * on a cRootVersion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace CommonClasses
{
    public class cVertex
    {
        public double x;
        public double y;
        public double z;

        /// <summary>
        /// Each value is rounded to the given number of digits.
        /// </summary>
        public cVertex(double x, double y, double z, int digits)
        {
            // Math.Round here rounds midpoints to even, so 0.125 at 2 digits gives 0.12; digits
            // outside 0 to 15 throw.
            this.x = Math.Round(x, digits);
            this.y = Math.Round(y, digits);
            this.z = Math.Round(z, digits);
        }
    }

    public class cEdge
    {
        public cVertex centre;
        public cVertex axis;
        public cVertex start;
        public cVertex end;
        public double startAngle;
        public double endAngle;
        public double radius;

        public cEdge(cVertex centre, cVertex axis, cVertex start, cVertex end, double startAngle, double endAngle, double radius)
        {
            this.centre = centre;
            this.axis = axis;
            this.start = start;
            this.end = end;
            this.startAngle = startAngle;
            this.endAngle = endAngle;
            this.radius = radius;
        }
    }

    public class cColour
    {
        public double r;
        public double g;
        public double b;
        public double a;

        public cColour(double r, double g, double b, double a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    /// <summary>
    /// A colour and the triangles drawn in it.
    /// </summary>
    public class cMaterial
    {
        public string name;
        public cColour colour;
        public List<cTriangularFace> faces = new List<cTriangularFace>();

        public cMaterial(string name, cColour colour)
        {
            this.name = name;
            this.colour = colour;
        }

        public void AddFace(cTriangularFace face)
        {
            faces.Add(face);
        }
    }

    public class cMaterials : List<cMaterial>
    {
        /// <summary>
        /// Returns the material the object keeps: with reuseSameColour, one already there with the
        /// same colour, unless replace; else the one given, now added.
        /// </summary>
        public cMaterial AddMaterial(cMaterial material, bool replace, bool reuseSameColour)
        {
            // Colours match only when all four channels are exactly equal as doubles, and Find
            // returns the first such material in insertion order. When the existing one is
            // returned, the material passed in is not stored, so the caller must add its faces to
            // the returned object.
            cMaterial existing = Find(m => m.colour.r == material.colour.r && m.colour.g == material.colour.g && m.colour.b == material.colour.b && m.colour.a == material.colour.a);
            if (reuseSameColour && existing != null && !replace)
                return existing;

            // With replace, or without reuseSameColour, a material of the same colour or name is
            // still appended, so the list can hold duplicates; in ToDraco a later duplicate name
            // overwrites the earlier one's colour in versionColours.
            Add(material);
            return material;
        }
    }

    /// <summary>
    /// One triangle: 1-based indices into the vertices, normals and UVs.
    /// </summary>
    public class cTriangularFace
    {
        public List<int> vertexIndices;
        public List<int> normalIndices;
        public List<int> uvIndices;

        public cTriangularFace(List<int> vertexIndices, List<int> normalIndices, List<int> uvIndices)
        {
            // Copies, as the caller reuses one list for every face.
            this.vertexIndices = new List<int>(vertexIndices);
            this.normalIndices = new List<int>(normalIndices);
            this.uvIndices = new List<int>(uvIndices);
        }
    }

    public class cGeometry
    {
        public List<cVertex> vertices = new List<cVertex>();
        public List<cVertex> normals = new List<cVertex>();
        public List<cVertex> uvs = new List<cVertex>();

        public void AddVertex(cVertex vertex, int group)
        {
            vertices.Add(vertex);
        }

        public void AddNormal(cVertex normal)
        {
            normals.Add(normal);
        }

        public void AddUV(cVertex uv)
        {
            uvs.Add(uv);
        }

        /// <summary>
        /// Since faces count from 1, the vertex added next will be number GetCount() + 1: after
        /// three vertices it is 4.
        /// </summary>
        public int GetCount()
        {
            return vertices.Count;
        }
    }

    /// <summary>
    /// One mesh: its geometry, triangles by material, box and checksum.
    /// </summary>
    public class cObj
    {
        public string name;
        /// <summary>
        /// Six values; GetCentrePoint pairs index 0 with 3, 1 with 4 and 2 with 5 as opposite
        /// corners.
        /// </summary>
        public double[] boundingBox;
        public Checksum checksum;
        public bool hidden;
        public cMaterials materials = new cMaterials();
        public cGeometry geometry = new cGeometry();

        public cObj(string name, double[] boundingBox, Checksum checksum, bool hidden)
        {
            this.name = name;
            this.boundingBox = boundingBox;
            this.checksum = checksum;
            this.hidden = hidden;
        }

        public bool hasMaterial()
        {
            return materials.Count > 0;
        }

        public cVertex GetCentrePoint()
        {
            // Midpoint of each pair, rounded to 6 digits: a box of 0,0,0,10,4,2 gives 5,2,1. A
            // null box or one with fewer than six values throws.
            return new cVertex((boundingBox[0] + boundingBox[3]) / 2, (boundingBox[1] + boundingBox[4]) / 2, (boundingBox[2] + boundingBox[5]) / 2, 6);
        }

        /// <summary>
        /// Writes the mesh as an OBJ file in the folder and encodes it with draco_encoder (or the
        /// encoder given) at those -qp, -qt, -qn, -qg and -cl values. The result goes into the
        /// version's versionDracoData and each material's colour into versionColours. With centre,
        /// the mesh is moved so that its box is centred on the origin.
        /// </summary>
        public void ToDraco(string folder, cRootVersion version, int positionBits, int texCoordBits, int normalBits, int genericBits, int compressionLevel, string encoder, bool deleteTempFiles, bool centre)
        {
            Directory.CreateDirectory(folder);
            string objFile = Path.Combine(folder, version.versionId + ".obj");
            string dracoFile = Path.Combine(folder, version.versionId + ".drc");
            // Only positions are shifted by this offset below; normals and UVs stay as they are,
            // since moving a mesh changes neither.
            cVertex offset = centre ? GetCentrePoint() : new cVertex(0, 0, 0, 0);
            // Numbers are formatted with '.' whatever the user's culture, as a decimal comma would
            // break the OBJ lines.
            CultureInfo invariant = CultureInfo.InvariantCulture;

            StringBuilder obj = new StringBuilder();
            foreach (cVertex v in geometry.vertices)
                obj.AppendLine(string.Format(invariant, "v {0} {1} {2}", v.x - offset.x, v.y - offset.y, v.z - offset.z));
            foreach (cVertex n in geometry.normals)
                obj.AppendLine(string.Format(invariant, "vn {0} {1} {2}", n.x, n.y, n.z));
            foreach (cVertex uv in geometry.uvs)
                obj.AppendLine(string.Format(invariant, "vt {0} {1}", uv.x, uv.y));

            // A fresh dictionary replaces any colours from an earlier call, keyed by material
            // name.
            version.versionColours = new Dictionary<string, cColour>();
            foreach (cMaterial material in materials)
            {
                version.versionColours[material.name] = material.colour;
                obj.AppendLine("usemtl " + material.name);
                foreach (cTriangularFace face in material.faces)
                {
                    // Each corner is vertex/uv/normal: vertexIndices 1,2,3, uvIndices 1,1,1 and
                    // normalIndices 4,5,6 give f 1/1/4 2/1/5 3/1/6. Entries past the third are
                    // ignored, and a list with fewer than three throws.
                    obj.AppendLine("f " + string.Join(" ", Enumerable.Range(0, 3).Select(i => face.vertexIndices[i] + "/" + face.uvIndices[i] + "/" + face.normalIndices[i])));
                }
            }
            // The file is named after the version id, so an existing file of that version in the
            // folder is overwritten; these are the names cRootPartOrAssembly.CleanUp deletes.
            File.WriteAllText(objFile, obj.ToString());

            // Without an encoder path, draco_encoder is found by name through the search path; the
            // file paths are quoted so folders with spaces work.
            ProcessStartInfo startInfo = new ProcessStartInfo(encoder ?? "draco_encoder", string.Format("-i \"{0}\" -o \"{1}\" -qp {2} -qt {3} -qn {4} -qg {5} -cl {6}", objFile, dracoFile, positionBits, texCoordBits, normalBits, genericBits, compressionLevel))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(startInfo))
            {
                // Standard output is read to its end before WaitForExit so the encoder cannot
                // stall on a full output pipe.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
            // The exit code is not looked at; if no .drc file was written, reading it throws and
            // the temporary files are left in place.
            version.versionDracoData = Convert.ToBase64String(File.ReadAllBytes(dracoFile));

            if (deleteTempFiles)
            {
                File.Delete(objFile);
                File.Delete(dracoFile);
            }
        }
    }
}
