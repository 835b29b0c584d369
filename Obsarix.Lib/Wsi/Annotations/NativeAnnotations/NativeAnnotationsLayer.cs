/*
 * Draws and exports annotations that come from the slide image itself. The shapes are fetched once
 * in the constructor and kept. ExportShapes fills in missing WKT text on those same objects.
 * Render maps their offset-including coordinates back into view space before drawing outlines,
 * ellipses or point markers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Obsarix.Lib;
using Obsarix.Lib.Wsi;

namespace Obsarix.Lib.Wsi.Annotations.NativeAnnotations
{
    public class NativeAnnotationsLayer : AnnotationsLayer
    {
        readonly ExportAnnotationShape[] _shapes;

        public NativeAnnotationsLayer(WholeSlideImage wsi, string name) : base(name)
        {
            // A null result becomes an empty array so the other members can loop without checks.
            _shapes = wsi.GetNativeAnnotations() ?? new ExportAnnotationShape[0];
        }

        #region AnnotationsLayer implementation

        public override AnnotationsLayerType LayerType => AnnotationsLayerType.NativeAnnotations;

        public override List<ExportAnnotationShape> ExportShapes(WholeSlideImage wsi)
        {
            foreach (ExportAnnotationShape ea in _shapes)
            {
                // WKT is generated only where absent, changing the stored shapes in place, so
                // later calls reuse it.
                if (string.IsNullOrEmpty(ea.Wkt))
                {
                    ea.GenerateWkt();
                }
            }
            // A new list over the same shape objects.
            return _shapes.ToList();
        }

        public override void Render(Graphics g, WholeSlideImage wsi, RectangleF bounds, float scale)
        {
            var at = g.Transform;

            var offset = wsi.GetOffset();

            // With the default prepend order the last translation applies first, so a point p maps
            // to (p − offset − bounds origin) × scale; the offset is removed because native shape
            // points include it.
            g.ScaleTransform(scale, scale);
            g.TranslateTransform(Convert.ToSingle(-bounds.X), Convert.ToSingle(-bounds.Y));
            g.TranslateTransform(-offset[0], -offset[1]);

            float pointRadius = 2.5f;
            foreach (var a in _shapes)
            {
                // 2 / scale gives a 2-pixel outline at any zoom.
                Pen p = new Pen(Color.FromArgb(a.Color), 2f / scale);
                var points = a.Points.ToArray();
                if (points.Length > 1)
                {
                    if (a.ShapeType == ExportAnnotationShape.ExportShapeType.Polyline)
                        g.DrawLines(p, points);
                    else if (a.ShapeType == ExportAnnotationShape.ExportShapeType.Polygon)
                        g.DrawPolygon(p, points);
                    else if (a.ShapeType == ExportAnnotationShape.ExportShapeType.Ellipse)
                    {
                        // Points 0 and 2 are treated as opposite corners of the ellipse's bounding
                        // box.
                        RectangleF rb = new RectangleF(Math.Min(points[0].X, points[2].X), Math.Min(points[0].Y, points[2].Y), Math.Abs(points[2].X - points[0].X), Math.Abs(points[2].Y - points[0].Y));
                        g.DrawEllipse(p, rb);
                    }
                }
                // Point markers are drawn for any point count, including a single point, unlike
                // the outlines above.
                if (a.ShapeType == ExportAnnotationShape.ExportShapeType.MultiPoint)
                {
                    using (var br = new SolidBrush(Color.FromArgb(a.Color)))
                    {
                        foreach (var pt in points)
                        {
                            // Half-side of the marker box in slide units: at scale 1 it is 5,
                            // giving a 10-pixel circle centred on the point at every zoom.
                            float dbl = (pointRadius * 2) / scale;
                            var rb = new RectangleF(pt.X - dbl, pt.Y - dbl, 2 * dbl, 2 * dbl);
                            g.FillEllipse(br, rb);
                            g.DrawEllipse(SystemPens.ActiveBorder, rb);
                        }
                    }
                }
                p.Dispose();
            }

            // Restores the transform changed above.
            g.Transform = at;
        }
        #endregion
    }
}
