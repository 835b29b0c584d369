/*
 * Serialises exported annotation shapes into a binary file made of a fixed header and three named
 * sections, of which only the contour section carries records. Shapes must be assigned before
 * Write is called. GetMldShapes converts pixel points into millimetre offsets from the slide
 * centre with the y axis pointing up, turning each point of a point set into a circle and each
 * ellipse into a centre and radii. Write emits the records with positive shapes first and then
 * patches in the byte length of the record block. The stream is left open and must support
 * seeking.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using App.Strings;

namespace Obsarix.Lib.Wsi.Annotations.Visiopharm
{
    public class MldWriter : IAnnotationWriter
    {

        /// <summary>
        /// Not owned here: the writer created in Write leaves it open.
        /// </summary>
        Stream writeStream;
        List<ExportAnnotationShape> _shapes = new List<ExportAnnotationShape>();

        public MldWriter(Stream stream)
        {
            writeStream = stream;
        }

        public List<ExportAnnotationShape> Shapes {
            set {
                _shapes = value;
            }
            get {
                return _shapes;
            }
        }

        public string Extension {
            get {
                return LookupTableLoader.MldFileExtension();
            }
        }

        #region IAnnotationWriter implementation

        public void Write(WholeSlideImage wsi)
        {
            // OrderBy on a bool puts false before true, so positive shapes are written before
            // negative ones.
            List<MldShape> si = GetMldShapes(wsi).OrderBy(x => x.GetNegative()).ToList();
            using (BinaryWriter writer = new BinaryWriter(writeStream, Encoding.UTF8, true))
            {
                writer.Write(Encoding.ASCII.GetBytes(LookupTableLoader.StringAt878()));
                // Int literals go through the int overload, so each of these writes a 4-byte
                // value.
                writer.Write(0x4);
                writer.Write(0x3);
                writePaddedString(writer, LookupTableLoader.ContourSectionName(), si.Count);
                // Position of the 4-byte length placeholder written next; the length counts the
                // record bytes after it, not the placeholder itself.
                long originalLocation = writer.BaseStream.Position;
                if (si.Count > 0)
                {
                    writer.Write((int)0);
                    foreach (MldShape ms in si)
                    {
                        ms.WriteRecord (writer);
                    }
                    long endContourLocation = writer.BaseStream.Position;
                    // Example: records of 20 and 30 bytes end 54 bytes past the placeholder's
                    // start, giving a length of 50.
                    long contourLength = endContourLocation - originalLocation - 4;
                    // Seeks back to fill the placeholder, then returns to the end so the following
                    // sections are appended after the records.
                    writer.BaseStream.Seek(originalLocation,SeekOrigin.Begin);
                    writer.Write ((int)contourLength);
                    writer.BaseStream.Seek(endContourLocation,SeekOrigin.Begin);
                }
                // With no shapes no length field is written; the contour header's count 0 is
                // followed directly by these two empty sections.
                writePaddedString(writer, LookupTableLoader.MapSectionName(), 0);
                writePaddedString(writer, LookupTableLoader.RegionsName(), 0);
            }
        }

        /// <summary>
        /// Section header of 69 bytes: the name as ASCII in a zero-filled 64-byte field, one zero
        /// byte, then the count as a 4-byte int. Names longer than 64 bytes throw.
        /// </summary>
        private void writePaddedString(BinaryWriter b, string name, int count)
        {
            byte[] bytes = new byte[64];
            byte[] stringBytes = Encoding.ASCII.GetBytes(name);
            if (stringBytes.Length > 64)
            {
                throw new Exception(LookupTableLoader.StringAt879());
            }
            Buffer.BlockCopy(stringBytes, 0, bytes, 0, stringBytes.Length);
            b.Write(bytes);
            b.Write((byte)0);
            b.Write(count);
        }

        private List<MldShape> GetMldShapes(WholeSlideImage wsi)
        {
            List<MldShape> returnShapes = new List<MldShape>();

            // The centre is shifted by the slide offset to match the shape points, which already
            // include it.
            long[] center = wsi.GetCenter();
            var offset = wsi.GetOffset();
            center[0] += offset[0];
            center[1] += offset[1];

            // Dividing micrometres per pixel by 1000 gives millimetres per pixel; 0.5 becomes
            // 0.0005.
            double umPerPixelX = wsi.MicrometresPerPixelX / 1000;
            double umPerPixelY = wsi.MicrometresPerPixelY / 1000;

            // Radius of point circles: at 0.25 µm per pixel, 1 / 0.00025 is 4000, so the radius is
            // 0.12.
            double radius = Math.Min(0.12f, 1d / umPerPixelX);

            foreach (ExportAnnotationShape ea in Shapes)
            {
                // Example: at 0.5 µm per pixel with centre (1000, 1000), pixel (1200, 800) becomes
                // (0.1, 0.1); negating y makes upward positive.
                List<PointF> points = ea.Points.Select(
                    (PointF p) => new PointF(
                        Convert.ToSingle((p.X - center[0]) * umPerPixelX),
                        Convert.ToSingle((-1) * (p.Y - center[1]) * umPerPixelY))
                ).ToList();


                if (ea.ShapeType == ExportAnnotationShape.ExportShapeType.Polygon || ea.ShapeType == ExportAnnotationShape.ExportShapeType.Polyline)
                {
                    MldShape shape = new MldShape();
                    shape.SetShapeType((ea.ShapeType == ExportAnnotationShape.ExportShapeType.Polygon) ? MldShapeType.Polygon : MldShapeType.PolyLine);
                    shape.SetPoints(points);
                    shape.SetNegative(ea.Negative);
                    returnShapes.Add(shape);
                }
                else if (ea.ShapeType == ExportAnnotationShape.ExportShapeType.MultiPoint)
                {
                    // Each point becomes its own circle; these records keep the default
                    // non-negative flag and carry no point list.
                    foreach (PointF p in points)
                    {
                        MldShape shape = new MldShape();
                        shape.SetShapeType(MldShapeType.Circle);
                        shape.SetCenterX(p.X);
                        shape.SetCenterY(p.Y);
                        shape.SetRadius(radius);
                        returnShapes.Add(shape);
                    }
                }
                else if (ea.ShapeType == ExportAnnotationShape.ExportShapeType.Ellipse)
                {
                    // Points 0 and 2 of a four-corner box, or the two points of a two-point one,
                    // are opposite corners of the bounding box.
                    int opposite = points.Count > 2 ? 2 : 1;
                    RectangleF r = new RectangleF(
                        Math.Min(points[0].X, points[opposite].X),
                        Math.Min(points[0].Y, points[opposite].Y),
                        Math.Abs(points[opposite].X - points[0].X),
                        Math.Abs(points[opposite].Y - points[0].Y)
                    );
                    // Centre and half-extents of the box; the rotation is always 0, so the ellipse
                    // stays axis-aligned.
                    double x = r.X + r.Width / 2d;
                    double y = r.Y + r.Height / 2d;
                    double xRadius = r.Width / 2;
                    double yRadius = r.Height / 2;
                    MldShape shape = new MldShape();
                    shape.SetShapeType(MldShapeType.Ellipse);
                    shape.SetCenterY(y);
                    shape.SetCenterX(x);
                    shape.SetRadiusX(xRadius);
                    shape.SetRadiusY(yRadius);
                    shape.SetRotation(0);
                    shape.SetNegative(ea.Negative);
                    returnShapes.Add(shape);
                }
            }

            return returnShapes;
        }

        #endregion

        /// <summary>
        /// One output record. Fields are nullable, and WriteRecord reads the centre, radius and
        /// rotation its shape type needs with .Value, so those setters must be called for circles
        /// and ellipses.
        /// </summary>
        class MldShape
        {
            MldShapeType _shapeType;
            List<PointF> _points;
            double? _centerX;
            double? _centerY;
            double? _radius;
            double? _radiusX;
            double? _radiusY;
            double? _rotation;
            bool _negative;

            public MldShapeType GetShapeType() { return _shapeType; }
            public void SetShapeType(MldShapeType value) { _shapeType = value; }
            public List<PointF> GetPoints() { return _points; }
            public void SetPoints(List<PointF> value) { _points = value; }
            public double? GetCenterX() { return _centerX; }
            public void SetCenterX(double? value) { _centerX = value; }
            public double? GetCenterY() { return _centerY; }
            public void SetCenterY(double? value) { _centerY = value; }
            public double? GetRadius() { return _radius; }
            public void SetRadius(double? value) { _radius = value; }
            public double? GetRadiusX() { return _radiusX; }
            public void SetRadiusX(double? value) { _radiusX = value; }
            public double? GetRadiusY() { return _radiusY; }
            public void SetRadiusY(double? value) { _radiusY = value; }
            public double? GetRotation() { return _rotation; }
            public void SetRotation(double? value) { _rotation = value; }
            public bool GetNegative() { return _negative; }
            public void SetNegative(bool value) { _negative = value; }

            public void WriteRecord(BinaryWriter writer)
            {
                // Record layout: a type byte, a flag byte (0 for negative, 1 otherwise), a 4-byte
                // point count (0 without points), the type's data, then two zero bytes.
                byte shapeType = (byte)GetShapeType();
                writer.Write(shapeType);
                writer.Write((byte)(GetNegative() ? 0x0 : 0x1));
                if (GetPoints() != null && GetPoints().Count > 0)
                {
                    writer.Write(GetPoints().Count);
                }
                else
                {
                    writer.Write((int)0);
                }
                if (GetShapeType() == MldShapeType.Polygon || GetShapeType() == MldShapeType.PolyLine)
                {
                    List<PointF> points = GetPoints();
                    // When the orientation test returns true, polygons and polylines alike are
                    // reversed in place, changing the list this record holds.
                    bool isClockwise = isPolygonClockwiseOrStraight(points);
                    if (isClockwise)
                    {
                        points.Reverse();
                    }
                    foreach (PointF p in points)
                    {
                        // PointF coordinates are floats, so each point takes 8 bytes; circles
                        // write three doubles and ellipses five.
                        writer.Write(p.X);
                        writer.Write(p.Y);
                    }

                }
                else if (GetShapeType() == MldShapeType.Circle)
                {
                    writer.Write(GetCenterX().Value);
                    writer.Write(GetCenterY().Value);
                    writer.Write(GetRadius().Value);
                }
                else if (GetShapeType() == MldShapeType.Ellipse)
                {
                    writer.Write(GetCenterX().Value);
                    writer.Write(GetCenterY().Value);
                    writer.Write(GetRadiusX().Value);
                    writer.Write(GetRadiusY().Value);
                    writer.Write(GetRotation().Value);
                }
                writer.Write((byte)0); // don't know why but this last byte always seems to be 0
                writer.Write((byte)0);
            }

            /// <summary>
            /// Twice the signed area of triangle P0, P1, P2: positive when P2 lies left of the line
            /// from P0 through P1 in a y-up frame, zero when the three are collinear.
            /// </summary>
            private double isLeft(PointF P0, PointF P1, PointF P2)
            {
                // http://geomalgorithms.com/a03-_inclusion.html
                return ((P1.X - P0.X) * (P2.Y - P0.Y)
                            - (P2.X - P0.X) * (P1.Y - P0.Y));
            }

            /// <summary>
            /// Returns whether isLeft is positive at the chosen vertex, which in the y-up frame
            /// built by GetMldShapes means a counterclockwise turn. Example: for (0,0), (1,0),
            /// (0,1) vertex 1 is chosen and isLeft is 1, so the caller reverses the list to (0,1),
            /// (1,0), (0,0).
            /// </summary>
            private bool isPolygonClockwiseOrStraight(List<PointF> V)
            {
                // http://geomalgorithms.com/a01-_area.html (last algo)
                // clockwise = if points go in the order 2-0-1
                // straight=  if all points are on the same line
                int minVertex = 0;
                //compute rightmost lowest 2D vertex
                double minX = V[0].X, minY = V[0].Y;
                for (int i = 1; i < V.Count; i++)
                {
                    // Vertices above the current lowest are skipped; on equal y only one at least
                    // as far right replaces it, so the lowest, then rightmost, vertex wins, with
                    // the later index taking exact ties.
                    if (V[i].Y > minY)
                    {
                        continue;
                    }
                    else if (V[i].Y == minY)
                    {
                        if (V[i].X < minX)
                        {
                            continue;
                        }
                    }
                    minVertex = i;
                    minX = V[i].X;
                    minY = V[i].Y;
                }
                // The neighbours wrap around the list ends, so the chosen vertex always has a
                // predecessor and a successor.
                if (minVertex == 0)
                {
                    // U[n-1], V[minVertex], V[minVertex+1]
                    // V[n], V[0], V[1]
                    return isLeft(V[V.Count - 1], V[0], V[1]) > 0;
                }
                else if (minVertex == V.Count - 1)
                {
                    // U[minVertex - 1], V[minVertex], V[0]
                    // U[n-1], V[n], V[0]
                    return isLeft(V[minVertex - 1], V[minVertex], V[0]) > 0;
                }
                else
                {
                    return isLeft(V[minVertex - 1], V[minVertex], V[minVertex + 1]) > 0;
                }
            }
        }

    }
}
