/*
 * Holds two region types that turn their first two vertices into an integer bounding rectangle,
 * plus a writer that exports shapes to XML. IndicaLabsRectangleRegion computes the rectangle in
 * its constructor, and IndicaLabsEllipseRegion inherits that step and draws the inscribed ellipse
 * instead. The writer emits one group per shape, numbered from 0, and subtracts the slide offset
 * from every coordinate before rounding.
 */
using App.Strings;
using Obsarix.Lib.Utils;
using Obsarix.Lib.Wsi.Annotations.Aperio;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Obsarix.Lib.Wsi.Annotations.IndicaLabs
{
    public class IndicaLabsRectangleRegion : IndicaLabsRegion
    {
        public IndicaLabsRectangleRegion(XElement root, IndicaLabsLayer.IndicaLabsShapeTypes shapeType, IndicaLabsLayer layer, int color, string name, bool visible, int index) : base(root, shapeType, layer, color, name, visible, index)
        {
            // Vertices 0 and 1 are taken as opposite corners in any order: (50,80) and (20,30)
            // give x 20, y 30, width 30, height 50. With fewer than two vertices the rectangle
            // stays empty.
            if (Vertices.Count > 1)
            {
                var x = Math.Min(Vertices[0].X, Vertices[1].X);
                var y = Math.Min(Vertices[0].Y, Vertices[1].Y);
                var width = Math.Abs(Vertices[0].X - Vertices[1].X);
                var height = Math.Abs(Vertices[0].Y - Vertices[1].Y);
                Rectangle = new Rectangle(x, y, width, height);
            }
        }

        private Rectangle _rectangle;
        public Rectangle Rectangle
        {
            get
            {
                return _rectangle;
            }
            set
            {
                _rectangle = value;
            }
        }

        public override ExportAnnotationShape.ExportShapeType ShapeType
        {
            get
            {
                return ExportAnnotationShape.ExportShapeType.Polygon;
            }
        }

        public override void Render(Graphics g, float scale)
        {
            // Drawing is skipped when the rectangle was never computed. The fill comes first so
            // the outline is drawn on top, and the brush and pen are disposed after each draw.
            if(Vertices.Count > 1)
            {
                using (var brush = GetBrush())
                {
                    g.FillRectangle(brush, Rectangle);
                }
                using (var pen = GetPen(scale))
                {
                    g.DrawRectangle(pen, Rectangle);
                }
            }
        }
    }

    public class IndicaLabsEllipseRegion : IndicaLabsRectangleRegion
    {
        public IndicaLabsEllipseRegion(XElement root, IndicaLabsLayer.IndicaLabsShapeTypes shapeType, IndicaLabsLayer layer, int color, string name, bool visible, int index) : base(root, shapeType, layer, color, name, visible, index)
        {
        }

        /// <summary>
        /// Ellipses export as the Ellipse type, while the base rectangle exports as a Polygon.
        /// </summary>
        public override ExportAnnotationShape.ExportShapeType ShapeType
        {
            get
            {
                return ExportAnnotationShape.ExportShapeType.Ellipse;
            }
        }

        /// <summary>
        /// Uses the inherited bounding rectangle, so the ellipse touches the midpoints of the
        /// rectangle's sides.
        /// </summary>
        public override void Render(Graphics g, float scale)
        {
            if (Vertices.Count > 1)
            {
                using (var brush = GetBrush())
                {
                    g.FillEllipse(brush, Rectangle);
                }
                using (var pen = GetPen(scale))
                {
                    g.DrawEllipse(pen, Rectangle);
                }
            }
        }
    }

    public class IndicaLabsWriter : IAnnotationWriter
    {
        private Stream stream;
        private List<ExportAnnotationShape> _shapes = new List<ExportAnnotationShape>();

        public IndicaLabsWriter(Stream stream)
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
                return LookupTableLoader.K();
            }
        }

        public void Write(WholeSlideImage wsi)
        {
            var xdoc = new XDocument();
            var xroot = new XElement(LookupTableLoader.StringAt886());
            xdoc.Add(xroot);

            var groupId = 0;
            var offset = wsi.GetOffset();
            // The marker half-size scales with slide width: a slide 80000 pixels wide gives boxes
            // reaching 100 pixels either side of each point.
            var pointRadius = wsi.Width * 0.00125f;

            foreach (var shape in Shapes)
            {
                var points = new List<PointF[]>() { shape.Points.ToArray() };
                var color = LookupTableLoader.StringAt887();
                switch (shape.ShapeType)
                {
                    case ExportAnnotationShape.ExportShapeType.MultiPoint:
                        // Each multipoint point becomes its own two-corner box, and so its own
                        // region. Multipoint and ellipse shapes also switch to the second type
                        // string.
                        points = shape.Points.Select(p => new[] { new PointF(p.X - pointRadius, p.Y - pointRadius),
                            new PointF(p.X + pointRadius, p.Y + pointRadius)
                    }).ToList();
                        color = LookupTableLoader.StringAt888();
                        break;
                    case ExportAnnotationShape.ExportShapeType.Ellipse:
                        color = LookupTableLoader.StringAt888();
                        break;
                }
                var shapes = new XElement(LookupTableLoader.StringAt889());
                foreach (var drawcode in points)
                {
                    // The slide offset is subtracted before rounding to the nearest integer, ties
                    // to even, so coordinates are written relative to the offset origin.
                    var label = new XElement(LookupTableLoader.StringAt890(), drawcode.Select(p => new XElement(LookupTableLoader.Bp(), new XAttribute(LookupTableLoader.BQ(), Convert.ToInt32(p.X - offset[0]).ToString()),
                        new XAttribute(LookupTableLoader.Bq(), Convert.ToInt32(p.Y - offset[1]).ToString()))));
                    var annotation = new XElement(LookupTableLoader.StringAt881(), new XAttribute(LookupTableLoader.StringAt871(), color), new XAttribute(LookupTableLoader.Bo(), 0), new XAttribute(LookupTableLoader.BP(), 0), label);
                    shapes.Add(annotation);
                }
                // The colour is written as a signed int with alpha included, so opaque 0xFF0000FF
                // appears as "-16776961", unlike the Aperio writer's masked value.
                var group = new XElement(LookupTableLoader.Bn(), new XAttribute(LookupTableLoader.StringAt880(), shape.Color.ToString()), new XAttribute(LookupTableLoader.Dq(), LookupTableLoader.StringAt891() + groupId.ToString()), new XAttribute(LookupTableLoader.StringAt877(), LookupTableLoader.Dt()), shapes);
                xroot.Add(group);
                groupId++;
            }
            xdoc.Save(stream);
        }
    }
}
