/*
 * Parses an XML annotation document into regions, draws them onto a slide view, and turns them
 * into export shapes. The constructor walks each region element, reads its colour, name and
 * visibility once, and builds one region object per recognised child shape. All shapes of one
 * element get a shared index. Render draws each index group through its own bitmap so that
 * negative regions cut holes in the filled regions of the same group. ExportShapes shifts region
 * vertices by the slide offset so they match the coordinates of other exported shapes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using App.Strings;

namespace Obsarix.Lib.Wsi.Annotations.IndicaLabs
{
	public class IndicaLabsLayer : AnnotationsLayer
    {
		public enum IndicaLabsShapeTypes
		{
			Rectangle,
			Ellipse,
			Polygon
		}

		/// <summary>
		/// Base pen width; regions divide it by the render scale, so the outline keeps this width
		/// in pixels at any zoom.
		/// </summary>
		int _size = 2;
        public int Size
        {
            get
            {
                return _size;
            }
            set
            {
                _size = value;
            }
        }

        /// <summary>
        /// Filled only by the constructor; shapes from all elements share this list, and Render
        /// groups them by their Index.
        /// </summary>
        List<IndicaLabsRegion> _regions = new List<IndicaLabsRegion>();
        public List<IndicaLabsRegion> Regions
        {
            get
            {
                return _regions;
            }
            private set
            {
                _regions = value;
            }
        }

		public IndicaLabsLayer(Stream stream, string layerName) : base(layerName)
        {
            XDocument doc = XDocument.Load(stream);

			// Group index shared by every shape of one region element; it advances only after an
			// element with at least one child shape, so elements without shapes leave no gap.
			int i = 0;
            foreach (XElement element in doc.Descendants(LookupTableLoader.RegionsName()))
			{
                
                string sColor = element.Attribute(LookupTableLoader.StringAt880())?.Value ?? LookupTableLoader.LoadString461();
                string name = element.Attribute(LookupTableLoader.RegionNameAttribute())?.Value ?? LookupTableLoader.DefaultRegionName();

                string sVisible = element.Attribute(LookupTableLoader.StringAt877())?.Value;
                if (sVisible == null) sVisible = LookupTableLoader.TrueText();

                // int.TryParse sets its output to 0 on failure, so an unparseable colour becomes
                // 0.
                int iColor = 0;
				int.TryParse(sColor, out iColor);

				// bool.TryParse sets its output to false on failure, so an unreadable visibility
				// value hides the region despite this initial true.
				bool bVisible = true;
                bool.TryParse(sVisible, out bVisible);
                

                IEnumerable<XElement> children = element.Descendants(LookupTableLoader.StringAt881());
				if (children.Count() > 0)
				{
					foreach (XElement child in children)
					{
						string sType = child.Attribute(LookupTableLoader.StringAt871()).Value;
						if (!string.IsNullOrEmpty(sType)) 
						{
                            // Type names are compared lower-cased, so casing in the file doesn't
                            // matter; a child whose type matches none of the four names is
                            // skipped.
                            string ltype = sType.ToLowerInvariant();
							if (ltype == LookupTableLoader.StringAt882())
							{
								Regions.Add(new IndicaLabsRectangleRegion(child, IndicaLabsShapeTypes.Rectangle, this, iColor,  name, bVisible, i));
							}
                            else if (ltype== LookupTableLoader.StringAt883())
							{
                                Regions.Add(new IndicaLabsEllipseRegion(child, IndicaLabsShapeTypes.Ellipse, this, iColor,  name, bVisible, i));
							}
                            else if (ltype == LookupTableLoader.StringAt884() || ltype == LookupTableLoader.StringAt885())
							{
                                Regions.Add(new IndicaLabsRegion(child, IndicaLabsShapeTypes.Polygon, this, iColor, name, bVisible, i));
							}
						}     
					}
                    i++;
				}
            }
        }

        public override AnnotationsLayerType LayerType => AnnotationsLayerType.IndicaLabs;
        
        public override void Render(Graphics g, WholeSlideImage wsi, RectangleF bounds, float scale)
        {
            //draw regions
            var at = g.Transform;
            // Each group is drawn into a fixed 512-pixel square bitmap placed at the target's
            // origin, so only that area of the view receives the drawing.
            int squareside = 512;
            foreach (var groupedRegions in Regions.GroupBy(x => x.Index))
            {
                using (Bitmap bmp = new Bitmap(squareside, squareside, PixelFormat.Format32bppPArgb))
                {
                    using (Graphics gbmp = Graphics.FromImage(bmp))
                    {
                        gbmp.ScaleTransform(scale, scale);
                        gbmp.TranslateTransform(Convert.ToSingle(-bounds.X), Convert.ToSingle(-bounds.Y));
                        // SourceCopy makes each fill replace pixels instead of blending; because
                        // false sorts before true, negative regions come last and their IndianRed
                        // fill overwrites the positive fill beneath them.
                        gbmp.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                        foreach (var region in groupedRegions.Where(x => x.Visible).OrderBy(x => x.NegativeROA))
                        {
                            region.Render(gbmp, scale);
                        }

                        // Turns those IndianRed pixels fully transparent, so negative regions show
                        // as holes once the bitmap is drawn onto the target.
                        bmp.MakeTransparent(Color.IndianRed);
                        g.DrawImageUnscaled(bmp, 0, 0);
                    }
                }
            }
            // Restores the target's transform as it was on entry.
            g.Transform = at;
        }

        public override List<ExportAnnotationShape> ExportShapes(WholeSlideImage wsi)
        {
            List<ExportAnnotationShape> returning = new List<ExportAnnotationShape>();
            var offset = wsi.GetOffset();
            foreach (var region in Regions)
            {
                var points = region.Vertices;
                // A rectangle region is exported as its four corners, in the order top-left,
                // bottom-left, bottom-right, top-right, instead of its stored vertices.
                if (region is IndicaLabsRectangleRegion)
                {
                    IndicaLabsRectangleRegion castedregion = region as IndicaLabsRectangleRegion;
                    List<Point> newpoints = new List<Point>();
                    newpoints.Add(new Point(castedregion.Rectangle.Left, castedregion.Rectangle.Top));
                    newpoints.Add(new Point(castedregion.Rectangle.Left, castedregion.Rectangle.Bottom));
                    newpoints.Add(new Point(castedregion.Rectangle.Right, castedregion.Rectangle.Bottom));
                    newpoints.Add(new Point(castedregion.Rectangle.Right, castedregion.Rectangle.Top));
                    points = newpoints;
                }

                // Points gain the slide offset, so a vertex at (10, 20) with offset (100, 50) is
                // exported as (110, 70); NumberOfPenPoints still counts the stored vertices, not
                // the four rectangle corners.
                ExportAnnotationShape eas = new ExportAnnotationShape
                {
                    Color = region.Color.ToArgb(),
                    ShapeType = region.ShapeType,
                    Points = points.Select(p => new PointF(p.X + offset[0], p.Y + offset[1])).ToList(),
                    NumberOfPenPoints = region.Vertices.Count(),
                    Classification = string.Empty,
                    Area = 0,
                    Length = 0,
                    Notes = region.Name
                };
                // The WKT text is built only after every field, including the offset points, has
                // been set.
                eas.GenerateWkt();
                returning.Add(eas);
            }
            return returning;
        }
    }
}
