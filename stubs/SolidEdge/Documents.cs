// Stand-in for Solid Edge (SolidEdgePart, SolidEdgeAssembly): not the CAD system, only the members
// that the add-in calls. Documents are filled from the text models that README describes.
using System;
using System.Collections.Generic;
using System.Linq;
using SolidEdgeGeometry;

namespace SolidEdgePart
{
    public class PartDocument : SolidEdgeFramework.Document
    {
        public Models Models = new Models();
        public Models Constructions = new Models();

        internal override void AddBody(Body body)
        {
            Models.Add(new Model() { Body = body });
        }

        internal override IEnumerable<double[]> Boxes(double[] offset)
        {
            return Models.Select(m => m.Body.Placed(offset));
        }
    }

    public class Models : List<Model>
    {
    }

    public class Model
    {
        public Body Body;
    }
}

namespace SolidEdgeAssembly
{
    public class AssemblyDocument : SolidEdgeFramework.Document
    {
        public Occurrences Occurrences = new Occurrences();
        public AssemblyBodies AssemblyBodies = new AssemblyBodies();
        public PhysicalProperties PhysicalProperties;

        public AssemblyDocument()
        {
            PhysicalProperties = new PhysicalProperties() { document = this };
        }

        internal override void AddBody(Body body)
        {
            AssemblyBodies.Add(new AssemblyBody() { Body = body });
        }

        internal override IEnumerable<double[]> Boxes(double[] offset)
        {
            IEnumerable<double[]> boxes = AssemblyBodies.Select(b => b.Body.Placed(offset));
            foreach (Occurrence occ in Occurrences)
                boxes = boxes.Concat(((SolidEdgeFramework.Document)occ.OccurrenceDocument).Boxes(occ.offset.Select((v, i) => v + offset[i]).ToArray()));
            return boxes;
        }
    }

    public class Occurrences : List<Occurrence>
    {
    }

    public class Occurrence
    {
        public string Name;
        public bool Subassembly;
        public object OccurrenceDocument;
        public bool Visible;
        public SolidEdgeFramework.Application Application;

        /// <summary>
        /// The placement: a translation in metres.
        /// </summary>
        internal double[] offset;

        /// <summary>
        /// Row-major, with the translation in elements 12 to 14.
        /// </summary>
        public void GetMatrix(ref double[] matrix)
        {
            // The rotation part is always the identity here, because an occurrence holds only a
            // translation; Solid Edge's matrix also carries the occurrence's rotation.
            matrix = new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, offset[0], offset[1], offset[2], 1 };
        }
    }

    public class AssemblyBodies : List<AssemblyBody>
    {
    }

    public class AssemblyBody
    {
        public Body Body;
    }

    public class PhysicalProperties
    {
        internal AssemblyDocument document;

        private List<double[]> boxes;

        public void Update()
        {
            boxes = document.Boxes(new double[3]).ToList();
        }

        /// <summary>
        /// Sums volume and area over every placed box; the centre of mass is their
        /// volume-weighted centre.
        /// </summary>
        public void GetAssemblyPhysicalProperties1(out double mass, out double volume, out double area, ref Array globalMoments, ref Array centreOfMass, ref Array centreOfVolume, ref Array principalMoments, ref Array principalAxes, ref Array radiiOfGyration, ref Array productMoments, ref Array range, out bool assemblyModified, out bool modified, out double time)
        {
            // Only mass, volume, area and the two centres are filled: the moment, axis, gyration,
            // product and range arrays are left as passed, and mass equals volume as if the
            // density were 1, unlike Solid Edge, which computes all of them from the model and its
            // materials.
            double totalVolume = 0;
            double totalArea = 0;
            double[] centre = new double[3];
            foreach (double[] b in boxes)
            {
                totalVolume += Body.Volume(b);
                totalArea += Body.Area(b);
                for (int i = 0; i < 3; i++)
                    centre[i] += (b[i] + b[i + 3]) / 2 * Body.Volume(b);
            }
            mass = volume = totalVolume;
            area = totalArea;
            centreOfMass = centre.Select(c => totalVolume == 0 ? 0 : c / totalVolume).ToArray();
            centreOfVolume = centreOfMass;
            assemblyModified = false;
            modified = false;
            time = 0;
        }
    }
}
