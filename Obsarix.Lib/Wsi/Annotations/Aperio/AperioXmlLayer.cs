/*
 * Reads an XML annotation stream once, in the constructor, into an array of ExportAnnotationShape
 * objects. Each annotation element gives a colour, and each region under it gives a vertex list, a
 * shape type chosen from the region's type attribute, a negative flag and optional area and
 * length. ExportShapes fills in WKT on first request and hands the shapes out. Render draws the
 * same shapes onto a Graphics whose transform maps slide coordinates into the visible bounds, then
 * puts the caller's transform back.
 */
using App.Strings;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Obsarix.Lib.Wsi.Annotations.Aperio
{
    public class AperioXmlLayer : AnnotationsLayer
    {
        /// <summary>
        /// Filled once by ReadData in the constructor and never replaced; ExportShapes writes WKT
        /// into these same objects, so every caller shares them.
        /// </summary>
        private ExportAnnotationShape[] shapes;
        /// <summary>
        /// Half of the point marker size in screen pixels before doubling; Render divides by scale
        /// so markers keep the same on-screen size at any zoom.
        /// </summary>
        private readonly float POINT_RADIUS = 2.5f;

        public AperioXmlLayer(Stream stream, string name) : base(name)
        {
            shapes = ReadData(stream);
        }

        public override AnnotationsLayerType LayerType
        {
            get
            {
                return AnnotationsLayer.AnnotationsLayerType.Aperio;
            }
        }

        /// <summary>
        /// The returned list is new, but it holds the same shape objects, so WKT generated here
        /// persists and is only computed for shapes that still lack it.
        /// </summary>
        public override List<ExportAnnotationShape> ExportShapes(WholeSlideImage wsi)
        {
            foreach (var shape in shapes)
            {
                if (string.IsNullOrEmpty(shape.Wkt))
                {
                    shape.GenerateWkt();
                }
            }
            return shapes.ToList();
        }

        public override void Render(Graphics g, WholeSlideImage wsi, RectangleF bounds, float scale)
        {
            // The current transform is saved so it can be restored at the end, leaving the
            // caller's Graphics state unchanged.
            var t = g.Transform;
            var offset = wsi.GetOffset();
            // Scale and translate calls prepend by default, so a slide point is first shifted by
            // the slide offset, then by the bounds origin, and only then scaled: for example
            // (1100,600) with offset (100,100), bounds at (500,200) and scale 0.5 lands at
            // (250,150).
            g.ScaleTransform(scale, scale);
            g.TranslateTransform(Convert.ToSingle(-bounds.X), Convert.ToSingle(-bounds.Y));
            g.TranslateTransform(-offset[0], -offset[1]);
            foreach (var shape in shapes)
            {
                // Width 2/scale cancels the scale transform so outlines stay 2 screen pixels wide;
                // at scale 0.25 the pen is 8 slide units.
                var pen = new Pen(Color.FromArgb(shape.Color), 2f / scale);
                var points = shape.Points.ToArray();
                if (points.Length > 1)
                {
                    if (shape.ShapeType == ExportAnnotationShape.ExportShapeType.Polyline)
                        g.DrawLines(pen, points);
                    else if (shape.ShapeType == ExportAnnotationShape.ExportShapeType.Polygon)
                        g.DrawPolygon(pen, points);
                    else if (shape.ShapeType == ExportAnnotationShape.ExportShapeType.Ellipse)
                    {
                        // Ellipses were stored by ReadData as four rectangle corners, so indices 0
                        // and 2 are opposite corners and give the bounding rectangle.
                        var rectangle = new RectangleF(Math.Min(points[0].X, points[2].X), Math.Min(points[0].Y, points[2].Y),
                            Math.Abs(points[2].X - points[0].X), Math.Abs(points[2].Y - points[0].Y));
                        g.DrawEllipse(pen, rectangle);
                    }
                }
                // Multipoint shapes are handled outside the length check, so even a single point
                // is drawn. Each point gets a filled circle with a border, sized 10/scale slide
                // units across, which is 10 screen pixels.
                if(shape.ShapeType == ExportAnnotationShape.ExportShapeType.MultiPoint)
                {
                    using (var brush = new SolidBrush(Color.FromArgb(shape.Color)))
                    {
                        foreach (var p in points)
                        {
                            var x = POINT_RADIUS * 2f / scale;
                            var rec = new RectangleF(p.X - x, p.Y - x, 2f * x, 2f * x);
                            g.FillEllipse(brush, rec);
                            g.DrawEllipse(SystemPens.ActiveBorder, rec);
                        }
                    }
                }
                pen.Dispose();
            }
            // Restores the saved transform.
            g.Transform = t;
        }

        /// <summary>
        /// Read Aperio Annotations xml format
        /// </summary>
        private ExportAnnotationShape[] ReadData(Stream stream)
        {
            var xdoc = XDocument.Load(stream);
            var list = new List<ExportAnnotationShape>();
            foreach (var xannots in xdoc.Descendants(LookupTableLoader.Bn()))
            {
                // Annotations whose attribute matches this value, compared case-insensitively, are
                // skipped; a missing attribute is compared as an empty string.
                if (LookupTableLoader.StringAt892().Equals(xannots.Attribute(LookupTableLoader.Dq())?.Value ?? string.Empty, StringComparison.InvariantCultureIgnoreCase))
                    continue;
                // If the colour text does not parse, the colour becomes 0. The OR then forces the
                // alpha byte to 255 while keeping the low 24 bits, so 255 becomes 0xFF0000FF.
                int.TryParse(xannots.Attribute(LookupTableLoader.StringAt880()).Value, out int color);
                color = unchecked((int)0xFF000000 | color);
                foreach (var region in xannots.Element(LookupTableLoader.StringAt889()).Elements(LookupTableLoader.StringAt881()))
                {
                    var reginId = region.Attribute(LookupTableLoader.StringAt871()).Value;
                    var vertices = new List<PointF>();
                    var points = region.Element(LookupTableLoader.StringAt890()).Elements(LookupTableLoader.StringAt893());
                    foreach (var point in points)
                    {
                        // Coordinates are parsed with the invariant culture so "12.5" reads the
                        // same on any system locale; text that is not a number throws.
                        vertices.Add(new PointF(float.Parse(point.Attribute(LookupTableLoader.BQ()).Value, System.Globalization.CultureInfo.InvariantCulture),
                            float.Parse(point.Attribute(LookupTableLoader.Bq()).Value, System.Globalization.CultureInfo.InvariantCulture)));
                    }
                    // Region ids that match none of the cases stay polylines; the polygon ids only
                    // become polygons when there are at least three vertices.
                    var type = ExportAnnotationShape.ExportShapeType.Polyline;
					if (reginId == LookupTableLoader.LoadString461() || reginId == LookupTableLoader.Cf() || reginId == LookupTableLoader.StringAt894())
					{
						if (vertices.Count > 2)
						{
							type = ExportAnnotationShape.ExportShapeType.Polygon;
						}
					}
					else if (reginId == LookupTableLoader.LoadString648())
					{
						type = ExportAnnotationShape.ExportShapeType.Ellipse;
						// The first two vertices are treated as opposite corners and expanded to
						// four corners in the order top-left, top-right, bottom-right,
						// bottom-left; (10,40) and (30,20) become (10,20), (30,20), (30,40),
						// (10,40). This needs at least two vertices.
						var rectangle = new RectangleF(Math.Min(vertices[0].X, vertices[1].X), Math.Min(vertices[0].Y, vertices[1].Y),
							Math.Abs(vertices[1].X - vertices[0].X), Math.Abs(vertices[1].Y - vertices[0].Y));
						vertices = new List<PointF>()
												{
													new PointF(rectangle.Left, rectangle.Top),
													new PointF(rectangle.Right, rectangle.Top),
													new PointF(rectangle.Right, rectangle.Bottom),
													new PointF(rectangle.Left, rectangle.Bottom)
												};
					}
					else if (reginId == LookupTableLoader.LoadString647())
					{
						type = ExportAnnotationShape.ExportShapeType.MultiPoint;
					}
					// Area and length stay 0 when their attributes are missing or not numbers in
					// the invariant culture.
					var area = 0d;
					var length = 0d;
					if (double.TryParse(region.Attribute(LookupTableLoader.StringAt896())?.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double measure))
                        area = measure;
                    if (double.TryParse(region.Attribute(LookupTableLoader.StringAt897())?.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out measure))
                        length = measure;
                    var notes = region.Attribute(LookupTableLoader.cN())?.Value;
                    // NumberOfPenPoints counts vertices after ellipse expansion, so an ellipse
                    // always reports 4.
                    list.Add(new ExportAnnotationShape()
                    {
                        Negative = region.Attribute(LookupTableLoader.BP()).Value == LookupTableLoader.Cf(),
                        Color = color,
                        Points = vertices,
                        ShapeType = type,
                        Classification = string.Empty,
                        NumberOfPenPoints = vertices.Count,
                        Notes = notes,
                        Area = area,
                        Length = length,
                    });
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Aperio shape types
        /// </summary>
        public enum AperioShapeTypes
        {
            /// <summary>
            /// Free hand shape
            /// </summary>
            FreeHand = 0,
            /// <summary>
            /// Polygon shape
            /// </summary>
            Polygon = 1,
            /// <summary>
            /// Ellipse shape
            /// </summary>
            Ellipse = 2,
            /// <summary>
            /// Arrow shape
            /// </summary>
            Arrow = 3,
            /// <summary>
            /// Ruler shape
            /// </summary>
            Ruler = 4,
            /// <summary>
            /// Multipoint shape
            /// </summary>
            MultiPoint = 5,
            /// <summary>
            /// Report image
            /// </summary>
            ReportImage = 11
        }
    }
}
