/*
 * Serialises the Shapes list into a new XML document and saves it to the stream given to the
 * constructor. The root carries the slide's mean micrometres per pixel. Each shape becomes one
 * annotation element with its own id, counted from 1, holding exactly one region with the shape's
 * vertices rounded to integers. Write changes the caller's shapes: a polygon gets its first point
 * appended, an ellipse is cut down to two corners, and every Points list is replaced.
 */
using App.Strings;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Obsarix.Lib.Wsi.Annotations.Aperio
{
    public class AperioXmlWriter : IAnnotationWriter
    {
        private Stream stream;
        private List<ExportAnnotationShape> _shapes = new List<ExportAnnotationShape>();

        public AperioXmlWriter(Stream stream)
        {
            this.stream = stream;
        }
        public List<ExportAnnotationShape> Shapes
        {
            get
            {
                return _shapes;
            }
            set
            {
                _shapes = value;
            }
        }
        public string Extension
        {
            get
            {
                return LookupTableLoader.J();
            }
        }

        public void Write(WholeSlideImage wsi)
        {
            var xdoc = new XDocument();
            // The X and Y resolutions are averaged and written with the invariant culture, so 0.25
            // and 0.26 give "0.255".
            var xroot = new XElement(LookupTableLoader.StringAt886(), new XAttribute(LookupTableLoader.StringAt898(), ((wsi.MicrometresPerPixelX + wsi.MicrometresPerPixelY) / 2.0).ToString(CultureInfo.InvariantCulture)));
            xdoc.Add(xroot);
            // Ids are counted from 1 and increase by one per shape.
            var id = 1;
            foreach (var shape in Shapes)
            {
                AperioXmlLayer.AperioShapeTypes shapeType = AperioXmlLayer.AperioShapeTypes.FreeHand;
                switch (shape.ShapeType)
                {
                    case ExportAnnotationShape.ExportShapeType.Polygon:
                        shapeType = AperioXmlLayer.AperioShapeTypes.FreeHand;
                        if (shape.Points.Count > 0)
                        {
                            // Polygons are written as freehand regions closed by repeating the
                            // first point; an empty polygon gets no extra point.
                            shape.Points.Add(shape.Points[0]);
                        }
                        break;
                    case ExportAnnotationShape.ExportShapeType.Polyline:
                        shapeType = AperioXmlLayer.AperioShapeTypes.FreeHand;
                        break;
                    case ExportAnnotationShape.ExportShapeType.MultiPoint:
                        shapeType = AperioXmlLayer.AperioShapeTypes.MultiPoint;
                        break;
                    case ExportAnnotationShape.ExportShapeType.Ellipse:
                        shapeType = AperioXmlLayer.AperioShapeTypes.Ellipse;
                        // An ellipse held as four corners keeps only corners 0 and 2, the opposite
                        // pair. This is the two-corner form that AperioXmlLayer.ReadData expands
                        // again.
                        if (shape.Points.Count > 2)
                        {
                            shape.Points = new List<System.Drawing.PointF>() { shape.Points[0], shape.Points[2] };
                        }
                        break;
                }
                // Replaces the list with a new list of copies, so the written shape no longer
                // shares its Points list object with any earlier reference.
                shape.Points = shape.Points.Select(p => new System.Drawing.PointF(p.X, p.Y)).ToList();
                // The colour is masked to its low 24 bits, dropping alpha, and written unsigned,
                // so 0xFF0000FF is written as "255"; ReadData puts the alpha back when reading.
                var annotation = new XElement(LookupTableLoader.Bn(), new XAttribute(LookupTableLoader.cN(), id), new XAttribute(LookupTableLoader.Dq(), string.Empty),
                    new XAttribute(LookupTableLoader.StringAt899(), LookupTableLoader.LoadString461()), new XAttribute(LookupTableLoader.StringAt900(), LookupTableLoader.LoadString461()),
                    new XAttribute(LookupTableLoader.StringAt901(), LookupTableLoader.LoadString461()), new XAttribute(LookupTableLoader.StringAt902(), LookupTableLoader.LoadString461()),
                    new XAttribute(LookupTableLoader.StringAt871(), LookupTableLoader.LoadString649()), new XAttribute(LookupTableLoader.StringAt880(), ((uint)(shape.Color & 0x00ffffff)).ToString(CultureInfo.InvariantCulture)),
                    new XAttribute(LookupTableLoader.StringAt877(), LookupTableLoader.Cf()), new XAttribute(LookupTableLoader.StringAt903(), LookupTableLoader.Cf()),
                    new XAttribute(LookupTableLoader.StringAt904(), string.Empty), new XAttribute(LookupTableLoader.StringAt905(), string.Empty));
                annotation.Add(new XElement(LookupTableLoader.StringAt906()));
                // The region's type attribute holds the integer value of AperioShapeTypes, for
                // example 2 for Ellipse.
                var region = new XElement(LookupTableLoader.StringAt881(), new XElement(LookupTableLoader.StringAt906()), new XAttribute(LookupTableLoader.cN(), LookupTableLoader.Cf()), new XAttribute(LookupTableLoader.StringAt871(), (int)shapeType),
                    new XAttribute(LookupTableLoader.StringAt907(), LookupTableLoader.LoadString461()), new XAttribute(LookupTableLoader.StringAt903(), LookupTableLoader.Cf()),
                    new XAttribute(LookupTableLoader.StringAt908(), string.Empty), new XAttribute(LookupTableLoader.StringAt909(), LookupTableLoader.StringAt910()),
                    new XAttribute(LookupTableLoader.LoadString643(), LookupTableLoader.LoadString461()), new XAttribute(LookupTableLoader.StringAt911(), LookupTableLoader.LoadString461()), new XAttribute(LookupTableLoader.StringAt897(), LookupTableLoader.LoadString461()), new XAttribute(LookupTableLoader.StringAt896(), LookupTableLoader.LoadString461()),
                    new XAttribute(LookupTableLoader.StringAt912(), string.Empty), new XAttribute(LookupTableLoader.BP(), shape.Negative ? LookupTableLoader.Cf() : LookupTableLoader.LoadString461()),
                    new XAttribute(LookupTableLoader.StringAt913(), LookupTableLoader.LoadString461()), new XAttribute(LookupTableLoader.StringAt914(), LookupTableLoader.Cf()), new XAttribute(LookupTableLoader.StringAt915(), LookupTableLoader.Cf()));
                // Convert.ToInt32 rounds to the nearest integer with ties to even, so 12.5 becomes
                // 12 and 13.5 becomes 14. The slide offset is not subtracted here.
                var vertices = new XElement(LookupTableLoader.StringAt890(), shape.Points.Select(p => new XElement(LookupTableLoader.StringAt893(), new XAttribute(LookupTableLoader.BQ(), Convert.ToInt32(p.X).ToString()),
                        new XAttribute(LookupTableLoader.Bq(), Convert.ToInt32(p.Y).ToString()), new XAttribute(LookupTableLoader.LoadString501(), LookupTableLoader.LoadString461()))));
                region.Add(vertices);
                var attrs = new XElement(LookupTableLoader.StringAt889());
                attrs.Add(new XElement(LookupTableLoader.StringAt906()));
                attrs.Add(region);
                annotation.Add(new object[] { attrs,new XElement(LookupTableLoader.StringAt916()) });
                xroot.Add(annotation);
                id++;
            }
            // XDocument.Save leaves the stream open; the caller owns and closes it.
            xdoc.Save(stream);
        }
    }
}
