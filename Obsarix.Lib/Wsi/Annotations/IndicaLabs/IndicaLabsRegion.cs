/*
 * Holds one annotation shape read from an XML element: its colour, flags and integer vertices. It
 * draws the shape as a translucent filled polygon with an open outline. Pen width comes from the
 * owning layer's Size. Negative regions get a dashed pen and an IndianRed fill that the layer
 * later makes transparent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml.Linq;
using App.Strings;
using Obsarix.Lib;
using Obsarix.Lib.Utils;
using Obsarix.Lib.Wsi;

namespace Obsarix.Lib.Wsi.Annotations.IndicaLabs
{
    public class IndicaLabsRegion
    {
        public Color Color { get; set; }
        public bool HasEndCaps { get; private set; }
        public IndicaLabsLayer Layer { get; private set; }
        public string Name { get; private set; }
        public bool NegativeROA { get; private set; }
        public IndicaLabsLayer.IndicaLabsShapeTypes Type { get; private set; }
        public List<Point> Vertices { get; private set; }
        public bool Visible { get; private set; }
        /// <summary>
        /// Group key shared with the other shapes of the same source element; the layer renders
        /// each group into one bitmap.
        /// </summary>
        public int Index { get; set; }
        /// <summary>
        /// Export type for plain regions; subclasses can override it.
        /// </summary>
        public virtual ExportAnnotationShape.ExportShapeType ShapeType => ExportAnnotationShape.ExportShapeType.Polygon;

        public IndicaLabsRegion(XElement root, IndicaLabsLayer.IndicaLabsShapeTypes shapeType, IndicaLabsLayer layer, int color, string name, bool visible, int annotationIndex)
        {
            Vertices = new List<Point>();
            Layer = layer;
            Type = shapeType;
            Index = annotationIndex;
            // The stored integer keeps red in its low byte, so the channels are swapped and alpha
            // forced to 255: a stored value of 255 yields opaque red (255, 0, 0).
            var storedColor = System.Drawing.Color.FromArgb(color);
            Color = Color.FromArgb(255, storedColor.B, storedColor.G, storedColor.R);
            Name = name;
            Visible = visible;
            // A value that fails to parse leaves HasEndCaps false; any positive integer sets it.
            var capsAttribute = root.Attribute(LookupTableLoader.ShowEndCapsAttribute()).Value;
            int attributeValue = 0;
            if (int.TryParse(capsAttribute, out attributeValue))
            {
                HasEndCaps = attributeValue > 0;
            }
            if (int.TryParse(root.Attribute(LookupTableLoader.NegativeRoaAttribute()).Value, out attributeValue))
            {
                NegativeROA = attributeValue > 0;
            }
            // A vertex is kept only when both coordinates parse as integers; otherwise it is
            // skipped.
            foreach (var point in root.Descendants(LookupTableLoader.VertexElement()))
            {
                string sX = point.Attribute(LookupTableLoader.VertexXAttribute()).Value;
                string sY = point.Attribute(LookupTableLoader.VertexYAttribute()).Value;
                int x = 0, y = 0;
                if (int.TryParse(sX, out x) && int.TryParse(sY, out y))
                {
                    Vertices.Add(new Point(x, y));
                }
            }
        }

        #region Render
        /// <summary>
        /// DrawLines does not join the last vertex back to the first, so the outline stays open.
        /// A region of fewer than two vertices is not drawn.
        /// </summary>
        public virtual void Render(Graphics g, float scale)
        {
            var points = Vertices.ToArray();
            if (points.Length < 2)
                return;
            using (var br = GetBrush())
            {
                g.FillPolygon(br, points);
            }
            using (var pen = GetPen(scale))
            {
                g.DrawLines(pen, points);
            }
        }

        protected Pen GetPen(float scale)
        {
            // Dividing by scale cancels the render's scale transform: with Size 2 and scale 0.5
            // the pen is 4 slide units wide and still 2 pixels on screen. Dash pattern lengths are
            // multiples of the pen width, so dashes are 2 widths long with gaps of half a width.
            Pen returnPen = new Pen(Color, Layer.Size / scale);
            if (NegativeROA)
            {
                returnPen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                returnPen.DashPattern = new float[] { 2.0f, 0.5f };
            }
            return returnPen;
        }

        protected Brush GetBrush()
        {
            // IndianRed is the colour the layer makes transparent after drawing, so this fill
            // erases rather than paints; otherwise alpha 80 of 255 lets the slide show through.
            // Callers dispose the brush.
            if (NegativeROA)
            {
                return new SolidBrush(Color.IndianRed);
            }
            return new SolidBrush(Color.FromArgb(80, Color));
        }
        #endregion
    }
}
