// Stand-in for Solid Edge (SolidEdgeGeometry): not the CAD system, only the members that the
// add-in calls. A body is a box read from a text model; all values are computed from it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolidEdgeGeometry
{
    public enum FeatureTopologyQueryTypeConstants
    {
        igQueryAll = 6
    }

    public class Body
    {
        public bool Visible;
        public Faces Faces = new Faces();

        /// <summary>
        /// min x, y, z then max x, y, z, in metres.
        /// </summary>
        internal double[] box;

        private static int lastFaceId = 0;

        /// <summary>
        /// values: X0 Y0 Z0 X1 Y1 Z1 R G B, as on a model's box line.
        /// </summary>
        public Body(double[] values, bool visible)
        {
            box = values.Take(6).ToArray();
            Visible = visible;
            for (int a = 0; a < 3; a++)
            {
                int u = (a + 1) % 3;
                int v = (a + 2) % 3;
                foreach (int side in new int[] { 0, 3 })
                {
                    // Corners go anticlockwise as seen from outside the box.
                    int[][] uv = new int[][] { new int[] { 0, 0 }, new int[] { 3, 0 }, new int[] { 3, 3 }, new int[] { 0, 3 } };
                    if (side == 0)
                        uv = uv.Reverse().ToArray();
                    double[][] corners = uv.Select(c =>
                    {
                        double[] p = new double[3];
                        p[a] = box[a + side];
                        p[u] = box[u + c[0]];
                        p[v] = box[v + c[1]];
                        return p;
                    }).ToArray();
                    double[] normal = new double[3];
                    normal[a] = side == 0 ? -1 : 1;
                    Faces.Add(new Face(++lastFaceId, corners, normal, new double[] { values[6], values[7], values[8], 0 }));
                }
            }
        }

        /// <summary>
        /// The box moved by the offset.
        /// </summary>
        internal double[] Placed(double[] offset)
        {
            return box.Select((v, i) => v + offset[i % 3]).ToArray();
        }

        internal static double Volume(double[] box)
        {
            return (box[3] - box[0]) * (box[4] - box[1]) * (box[5] - box[2]);
        }

        internal static double Area(double[] box)
        {
            double x = box[3] - box[0], y = box[4] - box[1], z = box[5] - box[2];
            return 2 * (x * y + y * z + z * x);
        }

        public void ComputePhysicalProperties(double density, double accuracy, out double volume, out double area, out double mass, ref Array globalMoments, ref Array centreOfGravity, ref Array centreOfVolume, ref Array principalMoments, ref Array principalAxes, ref Array radiiOfGyration, out double relativeAccuracyAchieved, out int status)
        {
            volume = Volume(box);
            area = Area(box);
            mass = volume * density;
            centreOfGravity = new double[] { (box[0] + box[3]) / 2, (box[1] + box[4]) / 2, (box[2] + box[5]) / 2 };
            centreOfVolume = centreOfGravity;
            relativeAccuracyAchieved = accuracy;
            status = 0;
        }

        public void GetRange(ref Array minRangePoint, ref Array maxRangePoint)
        {
            GetExactRange(ref minRangePoint, ref maxRangePoint);
        }

        public void GetExactRange(ref Array minRangePoint, ref Array maxRangePoint)
        {
            minRangePoint = box.Take(3).ToArray();
            maxRangePoint = box.Skip(3).ToArray();
        }
    }

    public class Faces : List<Face>
    {
        public Faces this[FeatureTopologyQueryTypeConstants queryType]
        {
            get { return this; }
        }
    }

    public class Face
    {
        public int ID;
        public Edges Edges = new Edges();

        private double[][] corners;
        private double[] normal;
        private double[] rgba;

        /// <summary>
        /// A flat face with four corners; rgba's fourth value is the transparency.
        /// </summary>
        public Face(int id, double[][] corners, double[] normal, double[] rgba)
        {
            ID = id;
            this.corners = corners;
            this.normal = normal;
            this.rgba = rgba;
            for (int i = 0; i < corners.Length; i++)
                Edges.Add(new Edge(corners[i], corners[(i + 1) % corners.Length], null));
        }

        /// <summary>
        /// Two triangles, (0, 1, 2) and (0, 2, 3): three values a vertex for points and normals,
        /// two for texture coordinates. A flat face needs no tolerance.
        /// </summary>
        public void GetFacetData(double tolerance, out int facetCount, ref Array points, out object normals, out object textureCoords)
        {
            int[] order = new int[] { 0, 1, 2, 0, 2, 3 };
            double[][] uvs = new double[][] { new double[] { 0, 0 }, new double[] { 1, 0 }, new double[] { 1, 1 }, new double[] { 0, 1 } };
            facetCount = 2;
            points = order.SelectMany(i => corners[i]).ToArray();
            normals = order.SelectMany(i => normal).ToArray();
            textureCoords = order.SelectMany(i => uvs[i]).ToArray();
        }

        public void GetRGBAVals(out double red, out double green, out double blue, out double alpha)
        {
            red = rgba[0];
            green = rgba[1];
            blue = rgba[2];
            alpha = rgba[3];
        }
    }

    public class Edges : List<Edge>
    {
    }

    public class Edge
    {
        /// <summary>
        /// A Circle, or null for a straight line.
        /// </summary>
        public object Geometry;

        private double[] start;
        private double[] end;

        public Edge(double[] start, double[] end, object geometry)
        {
            this.start = start;
            this.end = end;
            Geometry = geometry;
        }

        public void GetEndPoints(ref Array startPoint, ref Array endPoint)
        {
            startPoint = start;
            endPoint = end;
        }
    }

    public class Circle
    {
        public double Radius;

        private double[] centre;
        private double[] axis;

        public Circle(double[] centre, double[] axis, double radius)
        {
            this.centre = centre;
            this.axis = axis;
            Radius = radius;
        }

        public void GetAxisVector(ref Array axisVector)
        {
            axisVector = axis;
        }

        public void GetCenterPoint(ref Array centerPoint)
        {
            centerPoint = centre;
        }
    }
}
