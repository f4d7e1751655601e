/*
 * Converts the document open in Solid Edge into a tree of versions and references with tessellated
 * meshes, then zips and sends it through the shared server connection. TraverseActive is the entry
 * point. It picks a project, builds the root through ObjectFromPart or ObjectFromDocument, and
 * walks each occurrence with TraverseComponent. TraverseComponent recurses into subassemblies and
 * passes parts to ObjectFromOccurrence, which tessellates with Tesselate and attaches meshes
 * through objListToPartAssembly. All state is static and shared between calls: Options, the
 * server, the progress form, CadSystem, ConversionFactor and the two save dictionaries. CadSystem
 * and ConversionFactor must be set before occurrences are processed, because later calls read
 * them.
 */
using CommonClasses;
using CommonClasses.APIClasses;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Windows.Forms;

namespace IxsaRa
{
    /// <summary>
    /// Static helpers only; every member is static, so values set by one upload (ConversionFactor,
    /// CadSystem, the save dictionaries) are still visible to the next call in the same process.
    /// </summary>
    public class seFunctions
    {
        /// <summary>
        /// Set by TraverseActive from the running application's version before any root version is
        /// created. It is then copied into each version that ObjectFromDocument and
        /// ObjectFromOccurrence create.
        /// </summary>
        public static string CadSystem;

        /// <summary>
        /// Used for every number written into transform strings, so the decimal separator is '.'
        /// whatever the user's regional settings are, and the comma can safely separate the 16
        /// values.
        /// </summary>
        public static CultureInfo cultureInfo = new CultureInfo("en-GB");
        /// <summary>
        /// Loaded once, when the class is first used; every option check below reads this same
        /// instance.
        /// </summary>
        public static JalvotiaOptions Options = JalvotiaOptions.Load();
        public static Server server = new Server();
        /// <summary>
        /// Created on the first SetProgress call and cleared by CloseProgress. While it is null,
        /// IsCancelled reports false.
        /// </summary>
        public static frmProgress progressForm = null;

        /// <summary>
        /// Multiplies raw Solid Edge lengths into exported units. TraverseActive replaces it with
        /// the root's scale factor times 1000, but only after the root document's bounding box has
        /// been taken (and, for a part, its mesh built), so those use the value in force before
        /// that line.
        /// </summary>
        public static double ConversionFactor = 1000.0;

        /// <summary>
        /// Keyed by document path. The first document seen for a path is kept, and later
        /// occurrences of the same file add nothing.
        /// </summary>
        public static Dictionary<string, SolidEdgePart.PartDocument> PartsToSave = new Dictionary<string, SolidEdgePart.PartDocument>();
        public static Dictionary<string, SolidEdgeAssembly.AssemblyDocument> AssysToSave = new Dictionary<string, SolidEdgeAssembly.AssemblyDocument>();

        /// <summary>
        /// Ends the session on the shared server object; does nothing if the field has been set to
        /// null.
        /// </summary>
        public static void Logout()
        {
            if (server != null)
            {
                server.Logout();
            }
        }


        /// <summary>
        /// Polled between occurrences during traversal. It only sees a click if the message loop
        /// has run, which SetProgress forces through DoEvents.
        /// </summary>
        public static bool IsCancelled()
        {
            if (progressForm == null)
                return false;

            if (progressForm.IsCancelClicked())
                return true;

            return false;
        }

        /// <summary>
        /// Nulls the field after closing, so the next SetProgress opens a fresh form instead of
        /// using a disposed one.
        /// </summary>
        public static void CloseProgress()
        {
            if (progressForm != null)
            {
                progressForm.Close();
                progressForm = null;
            }
        }

        /// <summary>
        /// Shows the form on first use. When total is true, both the overall and the current bar
        /// get the same text and counts; otherwise only the current bar changes.
        /// </summary>
        public static void SetProgress(string text, int progress, int maxProgress, bool total)
        {
            // For example, text "Bolt:1" with progress 3 of 10 shows "[3/10] Bolt:1".
            string progressText = GetProgress(progress, maxProgress) + text;

            if (progressForm == null)
            {
                progressForm = new frmProgress();
                progressForm.Show();
            }

            if (total)
                progressForm.SetTotalProgress(progressText, progress, maxProgress);

            progressForm.SetCurrentProgress(progressText, progress, maxProgress);

            // Pumps pending window messages so the form repaints and a Cancel click is recorded
            // before control returns to the traversal.
            System.Windows.Forms.Application.DoEvents();
        }

        /// <summary>
        /// Returns "[progress/max] ", or an empty string when max is 0 or progress exceeds max.
        /// Progress 0 of 5 still gives "[0/5] ".
        /// </summary>
        public static string GetProgress(int progress, int maxProgress)
        {
            // Guards against showing counts like "[6/5]" when progress runs past the total.
            if (maxProgress == 0 || progress > maxProgress)
            {
                return "";
            }

            return "[" + progress.ToString() + "/" + maxProgress.ToString() + "] ";
        }

        /// <summary>
        /// Registers each custom property's name and runtime type on the root assembly and returns
        /// name-to-value pairs. It relies on the single-argument overload to find the Custom set.
        /// </summary>
        public static Dictionary<string, object> GetCustomProperties(dynamic doc, cRootPartOrAssembly rootAssembly)
        {
            Dictionary<string, object> customProperties = new Dictionary<string, object>();
            SolidEdgeFramework.Properties properties = seFunctions.GetCustomProperties(doc);
            if (properties != null)
            {
                foreach (SolidEdgeFramework.Property property in properties)
                {
                    // JalvotiaVersionId is kept out of the uploaded properties. Null values are
                    // typed "None". The method returns null, not an empty dictionary, when there
                    // is no Custom set.
                    if (property.Name != "JalvotiaVersionId")
                    {
                        string propertyType = "None";
                        if (property.Value != null)
                            propertyType = property.Value.GetType().Name;

                        rootAssembly.AddCustomProperty(property.Name, propertyType, true);
                        // Dictionary.Add throws if two properties in the set share a name.
                        customProperties.Add(property.Name, property.Value);
                    }
                }
                return customProperties;
            }
            return null;
        }

        /// <summary>
        /// Scans the document's property sets and returns the first one named exactly "Custom", or
        /// null when there is none or the document has no property sets.
        /// </summary>
        public static SolidEdgeFramework.Properties GetCustomProperties(dynamic doc)
        {
            SolidEdgeFramework.PropertySets propertySets = doc.Properties;
            if (propertySets != null)
            {
                foreach (SolidEdgeFramework.Properties properties in propertySets)
                {
                    if (properties.Name == "Custom")
                    {
                        return properties;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the value of the first custom property with a matching name, cast to string. A
        /// null document, a missing Custom set or no match all give an empty string rather than
        /// null.
        /// </summary>
        public static string GetCustomProperty(dynamic doc, string propertyName)
        {
            if (doc != null)
            {
                SolidEdgeFramework.Properties properties = GetCustomProperties(doc);
                if (properties != null)
                {
                    foreach (SolidEdgeFramework.Property property in properties)
                    {
                        if (property.Name == propertyName)
                        {
                            return (string)property.Value;
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Adds one cEdge per edge of the face to the caller's list, with both end points scaled by
        /// ConversionFactor and rounded to 6 places through cVertex.
        /// </summary>
        public static void GetEdges(SolidEdgeGeometry.Face face, List<cEdge> cEdges)
        {
            // These three-element arrays are created once and passed by reference to every COM
            // call in the loop, which fills them in place for each edge.
            Array edgeMidpoints = Array.CreateInstance(typeof(double), 3);
            Array edgeEndPoint1 = Array.CreateInstance(typeof(double), 3);
            Array edgeEndPoint2 = Array.CreateInstance(typeof(double), 3);
            double[] vertex = new double[3];
            Array pointArray = Array.CreateInstance(typeof(double), 3);

            foreach (SolidEdgeGeometry.Edge edge in (SolidEdgeGeometry.Edges)face.Edges)
            {
                dynamic curve = edge.Geometry;

                edge.GetEndPoints(ref edgeEndPoint1, ref edgeEndPoint2);

                vertex = edgeEndPoint1.OfType<double>().ToArray();
                cVertex cE1 = new cVertex(vertex[0] * ConversionFactor, vertex[1] * ConversionFactor, vertex[2] * ConversionFactor, 6);
                vertex = edgeEndPoint2.OfType<double>().ToArray();
                cVertex cE2 = new cVertex(vertex[0] * ConversionFactor, vertex[1] * ConversionFactor, vertex[2] * ConversionFactor, 6);
                // Non-circular edges keep a null centre, a null axis and a radius of 0. Only
                // Circle geometry fills these.
                cVertex cCentre = null;
                cVertex cAxis = null;
                double radius = 0;

                // Only full circles are checked for here. Every other curve type is stored as a
                // bare edge between its two end points.
                if (curve is SolidEdgeGeometry.Circle)
                {
                    var circle = curve as SolidEdgeGeometry.Circle;
                    circle.GetAxisVector(ref pointArray);
                    vertex = pointArray.OfType<double>().ToArray();
                    cAxis = new cVertex(vertex[0] * ConversionFactor, vertex[1] * ConversionFactor, vertex[2] * ConversionFactor, 6);
                    circle.GetCenterPoint(ref pointArray);
                    vertex = pointArray.OfType<double>().ToArray();
                    cCentre = new cVertex(vertex[0] * ConversionFactor, vertex[1] * ConversionFactor, vertex[2] * ConversionFactor, 6);
                    radius = circle.Radius * ConversionFactor;
                }

                cEdges.Add(new cEdge(cCentre, cAxis, cE1, cE2, 0, 0, radius));
            }
        }

        /// <summary>
        /// Returns the camera's up direction as {x, y, z}, or null when there is no active window.
        /// Eye, target, unit and scale outputs are read but discarded.
        /// </summary>
        public static double[] GetUpVector(SolidEdgeFramework.Application app)
        {
            var window = app.ActiveWindow as SolidEdgeFramework.Window;
            if (window != null)
            {
                double eyeX, eyeY, eyeZ, targetX, targetY, targetZ;
                double upVectorX, upVectorY, upVectorZ, scalarDimension;
                bool isMetric;
                window.View.GetCamera(out eyeX, out eyeY, out eyeZ, out targetX, out targetY, out targetZ, out upVectorX, out upVectorY, out upVectorZ, out isMetric, out scalarDimension);
                return new double[] { upVectorX, upVectorY, upVectorZ };
            }
            return null;
        }

        /// <summary>
        /// Turns the part's bodies into mesh objects. When MultiBodyAsAssembly is off, every
        /// visible body feeds one cObj named after the first body. When it is on, each body, hidden
        /// ones included, gets its own cObj and its own vertex numbering. Only objects that ended
        /// up with vertices are returned.
        /// </summary>
        public static List<cObj> Tesselate(SolidEdgePart.PartDocument doc, string fileName, MeshQuality meshQuality)
        {
            List<cObj> objects = new List<cObj>();

            cObj obj = null;

            int numFacets = 0;
            Array pointsArray = null;
            double[] points = null;
            double[] normals = null;
            double[] texCoords = null;
            object normalArray = new double[0];
            object texCoordArray = new double[0];

            List<SolidEdgeGeometry.Body> bodies = GetBodies(doc);

            // Reused for every triangle. The same three indices are passed as the vertex, normal
            // and UV index of the face, because vertices, normals and UVs are added in lockstep
            // below.
            List<int> elementIndex = new List<int>() { 0, 0, 0 };

            double r = 0;
            double g = 0;
            double b = 0;
            double f = 0;

            int objId = 1;
            int i = 0;
            cMaterial lastMaterial = null;

            foreach (var body in bodies)
            {
                // Hidden bodies are skipped unless bodies are being split into separate objects,
                // in which case they are kept and flagged hidden through the last constructor
                // argument.
                if (body.Visible || Options.MeshQuality.MultiBodyAsAssembly)
                {
                    i++;
                    // In single-object mode this is true only for the first included body. Later
                    // bodies keep appending to the same obj and continue its vertex numbering.
                    if (obj == null || Options.MeshQuality.MultiBodyAsAssembly)
                    {
                        // Face indices are 1-based and count from the start of the current object.
                        objId = 1;
                        obj = new cObj(doc.Name + "- Body" + i.ToString(), GetBoundingBox(body), GetChecksumFromBody(body), !body.Visible);
                    }

                    foreach (SolidEdgeGeometry.Face face in (SolidEdgeGeometry.Faces)body.Faces[SolidEdgeGeometry.FeatureTopologyQueryTypeConstants.igQueryAll])
                    {
                        // Initialise/reset arrays to prevent errors
                        pointsArray = System.Array.CreateInstance(typeof(double), 3);
                        normalArray = new double[0];
                        texCoordArray = new double[0];

                        numFacets = 0;

                        // A tolerance of 0 asks for the facets already computed for display.
                        // Otherwise the tolerance comes from the mesh quality settings.
                        if (meshQuality.UseScreenQuality)
                        {
                            face.GetFacetData(0, out numFacets, ref pointsArray, out normalArray, out texCoordArray);
                        }
                        else
                        {
                            face.GetFacetData(meshQuality.getSolidEdgeTolerance(), out numFacets, ref pointsArray, out normalArray, out texCoordArray);
                        }

                        points = pointsArray.OfType<double>().ToArray();
                        normals = (double[])normalArray;
                        texCoords = (double[])texCoordArray;

                        int texCoordIndex = 0;

                        // Only the first face of an object sets its colour. The alpha is 1 minus
                        // the face's fourth RGBA value, and every later face of the object goes
                        // into this same material.
                        if (!obj.hasMaterial())
                        {
                            face.GetRGBAVals(out r, out g, out b, out f);
                            lastMaterial = new cMaterial(face.ID.ToString(), new cColour(r, g, b, 1 - f));
                            lastMaterial = obj.materials.AddMaterial(lastMaterial, false, true);
                        }

                        // A face whose normal count differs from its point count is skipped
                        // completely. No vertices are added and objId does not advance, so the
                        // numbering stays consistent.
                        if (normals.Length == points.Length)
                        {
                            for (int j = 0; j < points.Length; j += 3)
                            {
                                obj.geometry.AddVertex(new cVertex(points[j] * ConversionFactor, points[j + 1] * ConversionFactor, points[j + 2] * ConversionFactor, 6), 0);
                                obj.geometry.AddNormal(new cVertex(normals[j], normals[j + 1], normals[j + 2], 6));
                                // UVs come two per vertex while points come three per vertex.
                                // Vertex k reads points[3k..3k+2] and texCoords[2k..2k+1], so
                                // texCoordIndex advances by 2 while j advances by 3.
                                obj.geometry.AddUV(new cVertex(texCoords[texCoordIndex], texCoords[texCoordIndex + 1], 0, 6));
                                texCoordIndex += 2;
                            }
                            // Facets do not share vertices: facet k of a face uses three
                            // consecutive vertices. For example, a first face with 2 facets gives
                            // (1,2,3) and (4,5,6), and the next face starts at 7.
                            for (int y = 0; y < numFacets; y++)
                            {
                                elementIndex[0] = objId;
                                elementIndex[1] = objId + 1;
                                elementIndex[2] = objId + 2;
                                lastMaterial.AddFace(new cTriangularFace(elementIndex, elementIndex, elementIndex));
                                objId += 3;
                            }
                        }
                    }
                    if (obj.geometry.GetCount() > 0)
                    {
                        // In single-object mode the same obj is checked after every body; this
                        // stops it from being added more than once.
                        if (!objects.Contains(obj))
                        {
                            objects.Add(obj);
                        }
                    }
                }
            }

            return objects;
        }

        /// <summary>
        /// True only for a part occurrence whose document has more than one model. Subassemblies
        /// and documents without Models give false.
        /// </summary>
        public static bool IsMultiBody(SolidEdgeAssembly.Occurrence occ)
        {
            if (!occ.Subassembly)
            {
                dynamic occPart = occ.OccurrenceDocument;

                if (occPart.Models != null)
                {
                    return (occPart.Models.Count > 1);
                }
            }
            return false;
        }

        /// <summary>
        /// Collects the bodies of all models first, then those of all constructions. That order
        /// decides the "BodyN" numbering in Tesselate.
        /// </summary>
        public static List<SolidEdgeGeometry.Body> GetBodies(SolidEdgePart.PartDocument doc)
        {
            List<SolidEdgeGeometry.Body> bodies = new List<SolidEdgeGeometry.Body>();

            if (doc != null)
            {
                // Each collection has its own try, so a failure while reading one keeps the bodies
                // already gathered and still lets the other collection be read.
                try
                {
                    foreach (dynamic oModel in doc.Models)
                    {
                        SolidEdgeGeometry.Body body = oModel.Body;
                        bodies.Add(body);
                    }
                }
                catch { }

                try
                {
                    foreach (dynamic oConstruction in doc.Constructions)
                    {
                        SolidEdgeGeometry.Body body = oConstruction.Body;
                        bodies.Add(body);
                    }
                }
                catch { }
            }
            return bodies;
        }

        /// <summary>
        /// Collects the bodies the assembly itself owns, not those of its occurrences. Returns an
        /// empty list for a null document or a missing collection.
        /// </summary>
        public static List<SolidEdgeGeometry.Body> GetBodies(SolidEdgeAssembly.AssemblyDocument doc)
        {
            List<SolidEdgeGeometry.Body> bodies = new List<SolidEdgeGeometry.Body>();

            if (doc != null)
            {
                SolidEdgeAssembly.AssemblyBodies asmBodies = doc.AssemblyBodies;
                if (asmBodies != null)
                {
                    foreach (dynamic oAsmBody in asmBodies)
                    {
                        SolidEdgeGeometry.Body body = oAsmBody.Body;
                        bodies.Add(body);
                    }
                }
            }
            return bodies;
        }

        /// <summary>
        /// Keeps only the centre of mass, volume and surface area from the physical-properties
        /// call. Because a new Checksum is used, the += steps act as plain assignments.
        /// </summary>
        public static Checksum GetChecksumFromBody(SolidEdgeGeometry.Body body)
        {
            Checksum ck = new Checksum();

            double accuracy = 1.0;
            double requestedAccuracy = 0.001;
            double volume = 0;
            double surfaceArea = 0;
            double perimeter = 0;
            Array admComp = new double[3];
            Array internalCGM = new double[3];
            Array secondMomentInertiaTensor = new double[3];
            Array principalTransform = new double[3];
            Array principalMoments = new double[3];
            Array boundingBox = new double[3];
            double actualAccuracy = 0;
            int status = 0;

            body.ComputePhysicalProperties(accuracy, requestedAccuracy, out volume,
            out surfaceArea, out perimeter, ref admComp, ref internalCGM,
            ref secondMomentInertiaTensor, ref principalTransform, ref principalMoments,
            ref boundingBox, out actualAccuracy, out status);

            ck.CentreOfMass[0] += (double)internalCGM.GetValue(0);
            ck.CentreOfMass[1] += (double)internalCGM.GetValue(1);
            ck.CentreOfMass[2] += (double)internalCGM.GetValue(2);
            ck.Volume += volume;
            ck.SurfaceArea += surfaceArea;

            return ck;
        }

        /// <summary>
        /// Builds a checksum string from physical properties. Assemblies use the assembly totals
        /// after forcing an update. Parts add up every body's volume, area and centre-of-mass
        /// components, so a body-less part gives the initial Checksum values.
        /// </summary>
        public static string Checksum(dynamic doc)
        {
            double accuracy = 1.0;
            double requestedAccuracy = 0.001;
            double volume = 0;
            double surfaceArea = 0;
            double perimeter = 0;
            Array admComp = new double[3];
            Array internalCGM = new double[3];
            Array secondMomentInertiaTensor = new double[3];
            Array principalTransform = new double[3];
            Array principalMoments = new double[3];
            Array primitiveSummaryInfo = new double[3];
            Array flags = new double[3];
            Array boundingBox = new double[3];
            double actualAccuracy = 0;
            int status = 0;
            bool bModified = false;
            bool bAssemblyModified = false;
            double time = 0;

            Checksum ck = new Checksum();

            if (doc is SolidEdgeAssembly.AssemblyDocument)
            {
                var assemblyDoc = doc as SolidEdgeAssembly.AssemblyDocument;
                // Updates the physical properties first, so the values read next reflect the
                // current geometry.
                assemblyDoc.PhysicalProperties.Update();
                assemblyDoc.PhysicalProperties.GetAssemblyPhysicalProperties1(out perimeter, out volume, out surfaceArea, ref admComp,
                 ref internalCGM, ref secondMomentInertiaTensor, ref principalMoments, ref primitiveSummaryInfo, ref flags, ref principalTransform, ref boundingBox,
                 out bAssemblyModified, out bModified, out time);

                ck.CentreOfMass[0] += (double)internalCGM.GetValue(0);
                ck.CentreOfMass[1] += (double)internalCGM.GetValue(1);
                ck.CentreOfMass[2] += (double)internalCGM.GetValue(2);
                ck.Volume += volume;
                ck.SurfaceArea += surfaceArea;
            }
            else
            {
                var bodies = GetBodies((SolidEdgePart.PartDocument)doc);
                // The same output arrays are reused for each body and overwritten by every call.
                foreach (SolidEdgeGeometry.Body body in bodies)
                {
                    body.ComputePhysicalProperties(accuracy, requestedAccuracy, out volume,
                    out surfaceArea, out perimeter, ref admComp, ref internalCGM,
                    ref secondMomentInertiaTensor, ref principalTransform, ref principalMoments,
                    ref boundingBox, out actualAccuracy, out status);

                    ck.CentreOfMass[0] += (double)internalCGM.GetValue(0);
                    ck.CentreOfMass[1] += (double)internalCGM.GetValue(1);
                    ck.CentreOfMass[2] += (double)internalCGM.GetValue(2);
                    ck.Volume += volume;
                    ck.SurfaceArea += surfaceArea;
                }
            }

            return ck.ToChecksumString(15, 12, 9);
        }

        /// <summary>
        /// Builds an id from the component name with extension (the full path for a saved .asm or
        /// .par) plus the creation time in ticks, then hashes it. Two occurrences of the same file
        /// therefore get the same id, which lets AddRootVersion recognise repeats.
        /// </summary>
        public static string GetDocumentId(dynamic doc)
        {
            string ret = GetNameFromComponent(doc, true);

            if (doc.SummaryInfo != null)
            {
                if (doc.SummaryInfo.CreateDate != null)
                {
                    ret += ((DateTime)doc.SummaryInfo.CreateDate).Ticks.ToString();
                }
            }

            ret = CommonClasses.cHash.HashString(ret, true);

            return ret;
        }

        /// <summary>
        /// Returns {minX, minY, minZ, maxX, maxY, maxZ} from the body's range, scaled by
        /// ConversionFactor.
        /// </summary>
        public static double[] GetBoundingBox(SolidEdgeGeometry.Body body)
        {
            Array bodyMinRange = null;
            Array bodyMaxRange = null;
            double[] minRange = null;
            double[] maxRange = null;

            double[] boundingBox = new double[6];

            bodyMinRange = Array.CreateInstance(typeof(double), 3);
            bodyMaxRange = Array.CreateInstance(typeof(double), 3);

            body.GetRange(ref bodyMinRange, ref bodyMaxRange);

            minRange = bodyMinRange.OfType<double>().ToArray();
            maxRange = bodyMaxRange.OfType<double>().ToArray();

            boundingBox[0] = minRange[0] * ConversionFactor;
            boundingBox[1] = minRange[1] * ConversionFactor;
            boundingBox[2] = minRange[2] * ConversionFactor;
            boundingBox[3] = maxRange[0] * ConversionFactor;
            boundingBox[4] = maxRange[1] * ConversionFactor;
            boundingBox[5] = maxRange[2] * ConversionFactor;

            return boundingBox;
        }

        /// <summary>
        /// For the active document, the box comes from the window's model range. For any other
        /// assembly, it is the union of the exact ranges of its assembly-owned bodies. Both are
        /// scaled at the end, and a null document or one with no bodies gives six zeros.
        /// </summary>
        public static double[] GetBoundingBox(SolidEdgeAssembly.AssemblyDocument doc)
        {
            double[] boundingBox = new double[6];
            if (doc != null)
            {
                // Get the ModelView extents from SE if we are importing the currently active document
                if (doc == doc.Application.ActiveDocument)
                {
                    double minX, minY, minZ, maxX, maxY, maxZ;
                    ((SolidEdgeFramework.Window)doc.Application.ActiveWindow).View.GetModelRange(out minX, out minY, out minZ, out maxX, out maxY, out maxZ);
                    boundingBox[0] = minX;
                    boundingBox[1] = minY;
                    boundingBox[2] = minZ;
                    boundingBox[3] = maxX;
                    boundingBox[4] = maxY;
                    boundingBox[5] = maxZ;
                }
                else
                {
                    Array bodyMinRange = null;
                    Array bodyMaxRange = null;
                    double[] minRange = null;
                    double[] maxRange = null;
                    var bodies = doc.AssemblyBodies;
                    if (bodies != null)
                    {
                        if (bodies.Count > 0)
                        {
                            foreach (dynamic body in bodies)
                            {
                                SolidEdgeGeometry.Body b = body.Body;
                                // The first body seeds the box, so the zeros in the new array
                                // never leak into the minimums or maximums.
                                if (bodyMinRange == null)
                                {
                                    bodyMinRange = Array.CreateInstance(typeof(double), 3);
                                    bodyMaxRange = Array.CreateInstance(typeof(double), 3);
                                    b.GetExactRange(ref bodyMinRange, ref bodyMaxRange);
                                    minRange = bodyMinRange.OfType<double>().ToArray();
                                    maxRange = bodyMaxRange.OfType<double>().ToArray();
                                    boundingBox[0] = minRange[0];
                                    boundingBox[1] = minRange[1];
                                    boundingBox[2] = minRange[2];
                                    boundingBox[3] = maxRange[0];
                                    boundingBox[4] = maxRange[1];
                                    boundingBox[5] = maxRange[2];
                                }
                                else
                                {
                                    b.GetExactRange(ref bodyMinRange, ref bodyMaxRange);
                                    minRange = bodyMinRange.OfType<double>().ToArray();
                                    maxRange = bodyMaxRange.OfType<double>().ToArray();
                                    boundingBox[0] = Math.Min(boundingBox[0], minRange[0]);
                                    boundingBox[1] = Math.Min(boundingBox[1], minRange[1]);
                                    boundingBox[2] = Math.Min(boundingBox[2], minRange[2]);
                                    boundingBox[3] = Math.Max(boundingBox[3], maxRange[0]);
                                    boundingBox[4] = Math.Max(boundingBox[4], maxRange[1]);
                                    boundingBox[5] = Math.Max(boundingBox[5], maxRange[2]);
                                }
                            }
                        }
                    }
                }
                boundingBox[0] = boundingBox[0] * ConversionFactor;
                boundingBox[1] = boundingBox[1] * ConversionFactor;
                boundingBox[2] = boundingBox[2] * ConversionFactor;
                boundingBox[3] = boundingBox[3] * ConversionFactor;
                boundingBox[4] = boundingBox[4] * ConversionFactor;
                boundingBox[5] = boundingBox[5] * ConversionFactor;
            }
            return boundingBox;
        }

        /// <summary>
        /// Unions the exact ranges of all model and construction bodies, then scales the result. A
        /// null document or a part with no bodies returns six zeros.
        /// </summary>
        public static double[] GetBoundingBox(SolidEdgePart.PartDocument doc)
        {
            double[] boundingBox = new double[6];
            Array bodyMinRange = null;
            Array bodyMaxRange = null;
            double[] minRange = null;
            double[] maxRange = null;
            if (doc != null)
            {
                var bodies = GetBodies(doc);
                foreach (SolidEdgeGeometry.Body body in bodies)
                {
                    if (bodyMinRange == null)
                    {
                        bodyMinRange = Array.CreateInstance(typeof(double), 3);
                        bodyMaxRange = Array.CreateInstance(typeof(double), 3);
                        body.GetExactRange(ref bodyMinRange, ref bodyMaxRange);
                        minRange = bodyMinRange.OfType<double>().ToArray();
                        maxRange = bodyMaxRange.OfType<double>().ToArray();
                        boundingBox[0] = minRange[0];
                        boundingBox[1] = minRange[1];
                        boundingBox[2] = minRange[2];
                        boundingBox[3] = maxRange[0];
                        boundingBox[4] = maxRange[1];
                        boundingBox[5] = maxRange[2];
                    }
                    else
                    {
                        body.GetExactRange(ref bodyMinRange, ref bodyMaxRange);
                        minRange = bodyMinRange.OfType<double>().ToArray();
                        maxRange = bodyMaxRange.OfType<double>().ToArray();
                        boundingBox[0] = Math.Min(boundingBox[0], minRange[0]);
                        boundingBox[1] = Math.Min(boundingBox[1], minRange[1]);
                        boundingBox[2] = Math.Min(boundingBox[2], minRange[2]);
                        boundingBox[3] = Math.Max(boundingBox[3], maxRange[0]);
                        boundingBox[4] = Math.Max(boundingBox[4], maxRange[1]);
                        boundingBox[5] = Math.Max(boundingBox[5], maxRange[2]);
                    }
                }

                boundingBox[0] = boundingBox[0] * ConversionFactor;
                boundingBox[1] = boundingBox[1] * ConversionFactor;
                boundingBox[2] = boundingBox[2] * ConversionFactor;
                boundingBox[3] = boundingBox[3] * ConversionFactor;
                boundingBox[4] = boundingBox[4] * ConversionFactor;
                boundingBox[5] = boundingBox[5] * ConversionFactor;
            }
            return boundingBox;
        }

        /// <summary>
        /// A saved .asm or .par gives its full path (withExtension) or its bare file name. Unsaved
        /// documents get Name plus ".asm" or ".prt" when an extension is asked for, otherwise just
        /// Name. For example, an unsaved "Part1" gives "Part1.prt".
        /// </summary>
        public static string GetNameFromComponent(dynamic doc, bool withExtension)
        {
            // The extension test is case-insensitive, so "BRACKET.PAR" is treated like
            // "bracket.par".
            if (doc.Path != "" && doc.Path.ToLower().EndsWith(".asm"))
            {
                if (withExtension)
                    return doc.Path;
                return System.IO.Path.GetFileNameWithoutExtension(doc.Path);
            }

            if (doc.Path != "" && doc.Path.ToLower().EndsWith(".par"))
            {
                if (withExtension)
                    return doc.Path;
                return System.IO.Path.GetFileNameWithoutExtension(doc.Path);
            }

            if (withExtension)
            {
                if (doc is SolidEdgeAssembly.AssemblyDocument)
                    return doc.Name + ".asm";
                if (doc is SolidEdgePart.PartDocument)
                    return doc.Name + ".prt";
            }

            return doc.Name;
        }

        /// <summary>
        /// Moves a placement so it points at the centre of the bounding box instead of the part
        /// origin; does nothing when centrePartOrigins is off. The array passed in is changed in
        /// place and also returned. The translation stays in raw units, because
        /// GetTransformAsString scales it afterwards.
        /// </summary>
        public static double[] OffsetTransform(double[] boundingBox, double[] localTransform, double scale)
        {
            if (!Options.General.centrePartOrigins)
                return localTransform;

            // The midpoint on each axis, in scaled units. For example, x from 0 to 20 gives 10.
            double[] centreBoundingBoxTranslation = new double[]
            {
                boundingBox[0] + ((boundingBox[3] - boundingBox[0]) / 2),
                boundingBox[1] + ((boundingBox[4] - boundingBox[1]) / 2),
                boundingBox[2] + ((boundingBox[5] - boundingBox[2]) / 2)
            };

            // Returns the centre to raw units. With scale 1000, a centre of 10 becomes 0.01.
            centreBoundingBoxTranslation[0] /= scale;
            centreBoundingBoxTranslation[1] /= scale;
            centreBoundingBoxTranslation[2] /= scale;

            double[] xBasis = new double[] { 1, 0, 0 };
            double[] yBasis = new double[] { 0, 1, 0 };
            double[] zBasis = new double[] { 0, 0, 1 };

            double tOriginX = localTransform[12];
            double tOriginY = localTransform[13];
            double tOriginZ = localTransform[14];

            // The translation is cleared before building the matrix. Vector3.Transform treats the
            // vector as a row times the matrix and would otherwise add M41..M43, so this way only
            // rotation and scale are applied to the centre.
            localTransform[12] = 0;
            localTransform[13] = 0;
            localTransform[14] = 0;

            Matrix4x4 m = new Matrix4x4()
            {
                M11 = (float)localTransform[0],
                M12 = (float)localTransform[1],
                M13 = (float)localTransform[2],
                M14 = (float)localTransform[3],
                M21 = (float)localTransform[4],
                M22 = (float)localTransform[5],
                M23 = (float)localTransform[6],
                M24 = (float)localTransform[7],
                M31 = (float)localTransform[8],
                M32 = (float)localTransform[9],
                M33 = (float)localTransform[10],
                M34 = (float)localTransform[11],
                M41 = (float)localTransform[12],
                M42 = (float)localTransform[13],
                M43 = (float)localTransform[14],
                M44 = (float)localTransform[15]
            };

            Vector3 v = new Vector3((float)centreBoundingBoxTranslation[0], (float)centreBoundingBoxTranslation[1], (float)centreBoundingBoxTranslation[2]);
            var tr = Vector3.Transform(v, m);

            // The rotated centre is added to the original origin. With an identity rotation,
            // origin x 0.5 and centre 0.01, the new x is 0.51.
            localTransform[12] = tOriginX + tr.X;
            localTransform[13] = tOriginY + tr.Y;
            localTransform[14] = tOriginZ + tr.Z;

            return localTransform;
        }

        /// <summary>
        /// Reads the occurrence's 16-value matrix and optionally moves it to the box centre. Every
        /// value is rounded to 6 places, and only the three translation values are multiplied by
        /// ConversionFactor. The result is written as a comma-separated list using cultureInfo.
        /// </summary>
        public static string GetTransformAsString(dynamic occurrence, double[] boundingBox, bool offsetTransform)
        {
            double[] localTransform = new double[16];
            occurrence.GetMatrix(ref localTransform);
            if (offsetTransform)
                localTransform = OffsetTransform(boundingBox, localTransform, ConversionFactor);

            // Rounding happens before scaling. With factor 1000, a raw 0.1234567 becomes 0.123457
            // and is written as 123.457.
            localTransform = cBase.RoundArray(localTransform, 6);
            string transform = localTransform[0].ToString(cultureInfo) + "," + localTransform[1].ToString(cultureInfo) + "," + localTransform[2].ToString(cultureInfo) + "," + localTransform[3].ToString(cultureInfo) + ","
                + localTransform[4].ToString(cultureInfo) + "," + localTransform[5].ToString(cultureInfo) + "," + localTransform[6].ToString(cultureInfo) + "," + localTransform[7].ToString(cultureInfo) + "," + localTransform[8].ToString(cultureInfo) + ","
                + localTransform[9].ToString(cultureInfo) + "," + localTransform[10].ToString(cultureInfo) + "," + localTransform[11].ToString(cultureInfo) + ","
                + (localTransform[12] * ConversionFactor).ToString(cultureInfo) + "," + (localTransform[13] * ConversionFactor).ToString(cultureInfo) + "," + (localTransform[14] * ConversionFactor).ToString(cultureInfo) + ","
                + localTransform[15].ToString(cultureInfo);

            return transform;
        }

        /// <summary>
        /// Registers the document as the root version and points the root reference at it with an
        /// empty parent id and an identity transform. Returns the same root object it was given.
        /// </summary>
        public static cPartOrAssembly ObjectFromDocument(cRootPartOrAssembly rootAssembly, dynamic doc)
        {
            string name = GetNameFromComponent(doc, false);
            string rootRefDocTransform = "1,0,0,0,0,1,0,0,0,0,1,0,0,0,0,1";
            string cadId = GetDocumentId(doc);
            string checksum = Checksum(doc);
            double[] boundingBox = GetBoundingBox(doc);
            bool isAssembly = doc is SolidEdgeAssembly.AssemblyDocument;

            cRootVersion rootVersion = rootAssembly.AddRootVersion(name, boundingBox, cadId, checksum, isAssembly, CadSystem);
            if (Options.General.includeProperties)
            {
                if (doc != null)
                {
                    rootVersion.versionProperties = GetCustomProperties(doc, rootAssembly);
                }
            }

            rootAssembly.rootReference = new cReference("", rootVersion.versionId, rootRefDocTransform, name);

            return rootAssembly;
        }

        /// <summary>
        /// Attaches mesh objects to the tree. When the parent's reference already points at this
        /// version, as for the root part, the parent itself receives the geometry; otherwise a new
        /// child node is added under the parent. One object is meshed straight into the version.
        /// Several objects turn the version into an assembly with one sub-version per object.
        /// </summary>
        public static cPartOrAssembly objListToPartAssembly(List<cObj> objList, cPartOrAssembly parent, cRootPartOrAssembly root, cRootVersion version, string transform, string compName)
        {
            cPartOrAssembly part = new cPartOrAssembly();
            if (parent.rootReference.childVersionId != version.versionId)
            {
                part.rootReference = new cReference(parent.rootReference.childVersionId, version.versionId, transform, compName);
                parent.AddChild(part);
            }
            else
            {
                part = parent;
            }

            string rootRefTransform = "1,0,0,0,0,1,0,0,0,0,1,0,0,0,0,1";

            // An empty list takes the multi-object branch: the version is flagged as an assembly
            // and no children are added.
            if (objList != null)
            {
                if (objList.Count == 1)
                {
                    objList[0].ToDraco(Options.General.meshFolder, version, 0, 0, 0, 0, 3, null, Options.General.deleteTempFiles, Options.General.centrePartOrigins);
                }
                else
                {
                    version.versionIsAssembly = true;
                    foreach (cObj obj in objList)
                    {
                        // Must be set for each component - as some recursive objects might not end up on Draco else...
                        rootRefTransform = "1,0,0,0,0,1,0,0,0,0,1,0,0,0,0,1";
                        cPartOrAssembly child = new cPartOrAssembly();
                        string subName = compName + "-" + obj.name;
                        // The sub-version id is hashed from the parent's id plus the object name,
                        // so the same body of the same file maps to the same sub-version.
                        string subCadId = cHash.HashString(version.versionCadId + obj.name, true);
                        cRootVersion subVer = root.AddRootVersion(subName, obj.boundingBox, subCadId);
                        subVer.versionCadChecksum = obj.checksum.ToChecksumString(6, 6, 6);
                        subVer.versionCadId = version.versionCadId;
                        subVer.versionCadSystem = version.versionCadSystem;
                        subVer.versionCentreOfMass = obj.checksum.CentreOfMassToString();
                        subVer.versionVolume = obj.checksum.Volume;
                        subVer.versionSurfaceArea = obj.checksum.SurfaceArea;

                        obj.ToDraco(Options.General.meshFolder, subVer, 0, 0, 0, 0, 3, null, Options.General.deleteTempFiles, Options.General.centreBodyOrigins);

                        if (Options.General.centreBodyOrigins)
                        {
                            cVertex centre = obj.GetCentrePoint();
                            // With centreBodyOrigins on, the child is placed at the object's
                            // centre. This assumes ToDraco, which was passed the same flag, has
                            // centred the mesh on that point.
                            rootRefTransform = "1,0,0,0,0,1,0,0,0,0,1,0," + centre.x.ToString(cultureInfo) + "," + centre.y.ToString(cultureInfo) + "," + centre.z.ToString(cultureInfo) + ",1";
                        }

                        child.rootReference = new cReference(part.rootReference.childVersionId, subVer.versionId, rootRefTransform, subName, 0, "", obj.hidden, subName);

                        part.AddChild(child);
                    }
                }
            }

            return part;
        }

        /// <summary>
        /// Builds the tree for a part that is the active document. The root is made first so its
        /// version can be looked up; the part is then tessellated and its geometry attached to the
        /// root itself, because root is passed as both parent and root.
        /// </summary>
        public static cPartOrAssembly ObjectFromPart(cRootPartOrAssembly root, SolidEdgePart.PartDocument doc, SolidEdgeFramework.Application application)
        {
            string name = GetNameFromComponent(doc, false);
            cPartOrAssembly rootObj = ObjectFromDocument(root, doc);
            Log("ObjectFromPart: " + name);

            SetStatusText(application, "Tesselating " + name);
            // Tesselate active document & build object
            cRootVersion rootVersion = root.rootVersions[root.rootReference.childVersionId];
            if (Options.General.includeProperties)
            {
                rootVersion.versionProperties = GetCustomProperties(doc, root);
            }
            List<cObj> objList = Tesselate(doc, doc.Path, Options.MeshQuality);

            SetStatusText(application, "Converting " + name);
            objListToPartAssembly(objList, root, root, rootVersion, "", doc.Name);

            return root;
        }

        /// <summary>
        /// Adds one occurrence under parent. Each distinct document, found by its id, gets one root
        /// version. The first sighting fills its checksum and properties; later sightings reuse
        /// that version. Assemblies get a node only, and their children are filled by
        /// TraverseComponent. Parts are tessellated only if their version has no mesh data yet.
        /// Returns null if the part cast fails or no version comes back.
        /// </summary>
        public static cPartOrAssembly ObjectFromOccurrence(SolidEdgeAssembly.Occurrence occurrence, cRootPartOrAssembly rootAssembly, cPartOrAssembly parent)
        {
            string rootRefTransform = "";
            double[] boundingBox = null;
            string occName = "";
            SolidEdgePart.PartDocument partDocument = null;
            SolidEdgeAssembly.AssemblyDocument assyDocument = null;
            string path = "";
            bool isAssy = false;
            cPartOrAssembly existingAssembly = null;

            if (occurrence.Subassembly)
            {
                assyDocument = (SolidEdgeAssembly.AssemblyDocument)occurrence.OccurrenceDocument;
                occName = GetNameFromComponent(assyDocument, false);
                boundingBox = GetBoundingBox(assyDocument);
                path = assyDocument.Path;
                if (!AssysToSave.ContainsKey(path))
                    AssysToSave.Add(path, assyDocument);
            }
            else
            {
                try
                {
                    // A part occurrence whose document cannot be cast is logged and skipped; its
                    // parent gets no child for it.
                    partDocument = (SolidEdgePart.PartDocument)occurrence.OccurrenceDocument;
                }
                catch (Exception ex)
                {
                    LogError(ex);
                    return null;
                }
                occName = GetNameFromComponent(partDocument, false);
                boundingBox = GetBoundingBox(partDocument);
                path = partDocument.Path;
                if (!PartsToSave.ContainsKey(path))
                    PartsToSave.Add(path, partDocument);
            }

            // Part origins are centred only when OffsetTransformToCentre allows it. Assemblies and
            // split multi-body parts keep the occurrence matrix as it is.
            rootRefTransform = GetTransformAsString(occurrence, boundingBox, OffsetTransformToCentre(occurrence));

            string cadId = GetDocumentId(occurrence.OccurrenceDocument);
            cRootVersion rootVersion = rootAssembly.AddRootVersion(occName, boundingBox, cadId);
            SetStatusText((SolidEdgeFramework.Application)occurrence.Application, "Processing " + occName);
            if (rootVersion != null)
            {
                // An empty checksum marks a version this run has not filled yet, so the expensive
                // checksum and property reads happen once per document.
                if (string.IsNullOrEmpty(rootVersion.versionCadChecksum))
                {
                    rootVersion.versionCadChecksum = Checksum(occurrence.OccurrenceDocument);
                    rootVersion.versionCadId = cadId;
                    rootVersion.versionCadSystem = CadSystem;
                    if (Options.General.includeProperties)
                    {
                        if (assyDocument != null)
                        {
                            rootVersion.versionProperties = GetCustomProperties(assyDocument, rootAssembly);
                        }
                        else if (partDocument != null)
                        {
                            rootVersion.versionProperties = GetCustomProperties(partDocument, rootAssembly);
                        }
                    }
                }
                else
                {
                    // A multi-body part already split by objListToPartAssembly is flagged as an
                    // assembly. A repeat occurrence of it takes the assembly branch below and
                    // shares the earlier child list instead of tessellating again.
                    isAssy = rootVersion.versionIsAssembly;
                    if (isAssy)
                    {
                        existingAssembly = rootAssembly.GetComponentFromVersionId(rootVersion.versionId);
                    }
                }

                if (assyDocument != null || isAssy)
                {
                    rootVersion.versionIsAssembly = true;
                    cPartOrAssembly assembly = new cPartOrAssembly();
                    // Without a parent, the node is returned with no reference and is not linked
                    // anywhere.
                    if (parent != null)
                    {
                        assembly.rootReference = new cReference(parent.rootReference.childVersionId, rootVersion.versionId, rootRefTransform, occurrence.Name, 0, "", !occurrence.Visible, occurrence.Name);
                        if (existingAssembly != null)
                        {
                            assembly.children = existingAssembly.children;
                        }
                        parent.AddChild(assembly);
                    }
                    SetStatusText((SolidEdgeFramework.Application)occurrence.Application, "Done");
                    return assembly;
                }
                else
                {
                    cPartOrAssembly retPart = new cPartOrAssembly();
                    // Mesh data already on the version means this part was converted through an
                    // earlier occurrence. Only a new placement reference is added.
                    if (string.IsNullOrEmpty(rootVersion.versionDracoData))
                    {
                        SetStatusText((SolidEdgeFramework.Application)occurrence.Application, "Tesselating " + occName);
                        // Tesselate part document & build object
                        List<cObj> objList = Tesselate(partDocument, path, Options.MeshQuality);

                        SetStatusText((SolidEdgeFramework.Application)occurrence.Application, "Converting " + occName);
                        retPart = objListToPartAssembly(objList, parent, rootAssembly, rootVersion, rootRefTransform, occurrence.Name);
                    }
                    else
                    {
                        if (parent != null)
                        {
                            retPart.rootReference = new cReference(parent.rootReference.childVersionId, rootVersion.versionId, rootRefTransform, occurrence.Name, 0, "", !occurrence.Visible, "");
                            parent.AddChild(retPart);
                        }
                        SetStatusText((SolidEdgeFramework.Application)occurrence.Application, "Done");
                    }
                    return retPart;
                }
            }
            return null;
        }

        /// <summary>
        /// Depth-first walk of one occurrence. Hidden occurrences are skipped unless
        /// IncludeHiddenItems is on. Parts go straight to ObjectFromOccurrence. Subassemblies get a
        /// node, then either share the child list cached for the same version or recurse into their
        /// own occurrences and cache the result.
        /// </summary>
        public static void TraverseComponent(SolidEdgeAssembly.Occurrence occ, cPartOrAssembly assembly, cRootPartOrAssembly rootAssembly, int level)
        {
            int occCnt = 0;
            int occIdx = 0;
            if (occ != null)
            {
                if (!occ.Visible && !Options.MeshQuality.IncludeHiddenItems)
                {
                    return;
                }

                if (IsCancelled())
                    return;

                cPartOrAssembly subAssemblyObj = null;

                if (occ.Subassembly)
                {
                    var subAssembly = occ.OccurrenceDocument as SolidEdgeAssembly.AssemblyDocument;

                    subAssemblyObj = ObjectFromOccurrence(occ, rootAssembly, assembly);
                    // Shortcut for subassemblies that we've already uploaded
                    var children = rootAssembly.GetRootChildren(subAssemblyObj);
                    // A non-empty cached child list means the subassembly was fully walked
                    // earlier. Sharing that list avoids walking and tessellating it again.
                    if (children != null)
                    {
                        if (children.Count > 0)
                        {
                            // Just copy the children so we don't upload twice
                            subAssemblyObj.children = children;
                            return;
                        }
                    }

                    occCnt = subAssembly.Occurrences.Count;
                    foreach (SolidEdgeAssembly.Occurrence newOcc in subAssembly.Occurrences)
                    {
                        if (IsCancelled())
                            return;

                        occIdx += 1;
                        // Inner levels update only the current bar; the total bar is driven by the
                        // top-level loop in TraverseActive.
                        SetProgress(newOcc.Name, occIdx, occCnt, false);
                        TraverseComponent(newOcc, subAssemblyObj, rootAssembly, level + 1);
                    }

                    // The cache is only filled after all children are processed, so a partly
                    // walked subassembly cannot be reused by another occurrence.
                    if (subAssemblyObj.children != null)
                    {
                        // We don't add the root node to the subcomponent dictionary
                        rootAssembly.AddRootChildren(subAssemblyObj);
                    }
                }
                else
                {
                    ObjectFromOccurrence(occ, rootAssembly, assembly);
                }
            }
        }

        /// <summary>
        /// Both logging helpers write into the configured mesh folder.
        /// </summary>
        public static void Log(string message)
        {
            CommonClasses.cLog.Log(Options.General.meshFolder, message);
        }

        public static void LogError(Exception ex)
        {
            CommonClasses.cLog.LogError(Options.General.meshFolder, "SolidEdge Error", ex);
        }

        public static void SetStatusText(SolidEdgeFramework.Application app, string text)
        {
            app.StatusBar = text;
        }

        /// <summary>
        /// Runs a whole upload for the active document and returns the built root, or null if there
        /// is no document, a newer add-in exists, no project is chosen, or the user cancels. The
        /// steps must run in this order: project choice, CadSystem, root creation,
        /// ConversionFactor, occurrence walk, then zip and send.
        /// </summary>
        public static cPartOrAssembly TraverseActive(SolidEdgeFramework.Application app)
        {
            Stopwatch watch = new Stopwatch();
            watch.Start();

            cRootPartOrAssembly part = null;

            try
            {
                if (app.ActiveDocument == null)
                {
                    SetStatusText(app, "failed. No active document.");
                    return null;
                }

                // Stop if a newer version of the add-in is available
                if (CommonClasses.Application.CheckVersion(Assembly.GetCallingAssembly(), CommonClasses.CadSystem.SolidEdge, server, false))
                {
                    Log("Upload Latest");
                    return null;
                }

                string cadId = GetDocumentId(app.ActiveDocument);

                part = new cRootPartOrAssembly();

                part.id = cadId;

                SolidEdgeAssembly.AssemblyDocument subAssembly = null;
                int subComponentIdx = 1;

                int occIdx = 0;
                int occCnt = 0;
                List<CommonClasses.APIClasses.cProject> projectList = new List<CommonClasses.APIClasses.cProject>();
                // A null result means the user made no selection, so nothing is built or sent. A
                // non-project selection leaves projectId empty.
                var projectItem = CommonClasses.Application.GetProjectOrToolbox(Options, server, part, projectList);
                string projectId = "";
                if (projectItem == null)
                    return null;
                else
                {
                    if (projectItem is CommonClasses.APIClasses.cProject)
                        projectId = ((CommonClasses.APIClasses.cProject)projectItem).id;
                }

                Cursor.Current = Cursors.WaitCursor;

                // Must be set before the root version is created, because ObjectFromDocument and
                // ObjectFromOccurrence copy it into versions.
                CadSystem = "SOLIDEDGE [" + app.Version + "]";

                double[] up = GetUpVector(app);
                if (up != null)
                {
                    if (up.Length == 3)
                    {
                        part.SetUpAxis(up[0], up[1], up[2]);
                    }
                }

                if (app.ActiveDocument is SolidEdgePart.PartDocument)
                {
                    ObjectFromPart(part, app.ActiveDocument as SolidEdgePart.PartDocument, app);
                }
                else if (app.ActiveDocument is SolidEdgeAssembly.AssemblyDocument)
                {
                    subAssembly = app.ActiveDocument as SolidEdgeAssembly.AssemblyDocument;
                    ObjectFromDocument(part, subAssembly);
                }

                // Occurrence bounding boxes, transforms and meshes built after this line use the
                // new factor.
                ConversionFactor = part.GetScaleFactor(Options.MeshQuality.LargestDimension) * 1000;

                if (subAssembly != null)
                {
                    occCnt = subAssembly.Occurrences.Count;
                    // Only the top-level loop drives the total progress bar. It stops before
                    // starting the next occurrence once Cancel has been clicked.
                    foreach (SolidEdgeAssembly.Occurrence occ in subAssembly.Occurrences)
                    {
                        occIdx++;
                        SetProgress(occ.Name, occIdx, occCnt, true);
                        if (IsCancelled())
                            break;
                        TraverseComponent(occ, part, part, subComponentIdx);
                    }
                }

                // Checked again after the loop because a cancel inside a nested TraverseComponent
                // only returns from that level. Temporary output in the mesh folder is cleaned up
                // and null is returned.
                if (IsCancelled())
                {
                    SetStatusText(app, "Cancelled upload to jalvotia.");
                    CloseProgress();
                    part.CleanUp(Options.General.meshFolder);
                    return null;
                }

                Cursor.Current = Cursors.Default;
                CloseProgress();
                SetStatusText(app, "Zipping and sending data...");

                // Only a successful upload offers to open the result in a browser; the status bar
                // shows the time taken either way.
                bool uploadedOK = part.ToZip(Options.General.meshFolder, server, true, projectId, null, Options.General.deleteTempFiles, true, projectList, true, 0);

                watch.Stop();
                TimeSpan endTime = watch.Elapsed;
                string timeTaken = "Time Taken = " + endTime.TotalSeconds.ToString() + " sec";

                SetStatusText(app, "Done. " + timeTaken);
                if (uploadedOK)
                    if (MessageBox.Show("Component successfully uploaded to jalvotia.example. Would you like to open it in a browser?", "Browse to component", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        // Opens the editor for the project stored in Options when one is set,
                        // otherwise the dashboard.
                        if (Options.Project != null)
                            CommonClasses.WebClient.GotoEditor(Options.General.serverType, Options.Project.id);
                        else
                            CommonClasses.WebClient.GotoDashboard(Options.General.serverType);
                    }
            }
            catch (Exception ex)
            {
                // On any exception the progress form is closed, the text is shown and the partly
                // built part is returned rather than null.
                Cursor.Current = Cursors.Default;
                CloseProgress();
                MessageBox.Show(ex.ToString());
            }

            return part;
        }

        /// <summary>
        /// True only for a part occurrence with centrePartOrigins on. A multi-body part that is
        /// being split into bodies is excluded, because those bodies are placed by the
        /// centreBodyOrigins logic in objListToPartAssembly.
        /// </summary>
        public static bool OffsetTransformToCentre(SolidEdgeAssembly.Occurrence occ)
        {
            return Options.General.centrePartOrigins && !occ.Subassembly && !(Options.MeshQuality.MultiBodyAsAssembly && IsMultiBody(occ));
        }
    }


}
