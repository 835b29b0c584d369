/*
 * Joins several whole slide images into one virtual slide laid out as a grid, measured in the
 * pixel units of the finest source resolution. The constructor places every source with
 * CreateTileArrangement, sizes the collection from the placed rectangles, and builds time frames
 * and layers whose channels merge the sources' channels by color. ReadRegion serves any rectangle
 * by finding the placed sources it overlaps and converting each overlap into that source's own
 * pixels. It then reads each overlap with channel options remapped by color and copies the pieces
 * into one 32-bit ARGB bitmap. m_ctiTiles is filled once during construction and is the state both
 * steps rely on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading.Tasks;

namespace Obsarix.Lib.Wsi
{
    public class CollectionWsi : WholeSlideImage
    {
        /// <summary>
        /// A rectangle in collection pixels plus the index of the source placed there.
        /// </summary>
        private class CollectionTileInfo
        {
            private long m_lLeft;

            private long m_lTop;

            private long m_lWidth;

            private long m_lHeight;

            private int m_nWsiIndex;

            public long Left
            {
                get
                {
                    return m_lLeft;
                }
                set
                {
                    m_lLeft = value;
                }
            }

            public long Top
            {
                get
                {
                    return m_lTop;
                }
                set
                {
                    m_lTop = value;
                }
            }

            public long Width
            {
                get
                {
                    return m_lWidth;
                }
                set
                {
                    m_lWidth = value;
                }
            }

            public long Height
            {
                get
                {
                    return m_lHeight;
                }
                set
                {
                    m_lHeight = value;
                }
            }

            public int WsiIndex
            {
                get
                {
                    return m_nWsiIndex;
                }
                set
                {
                    m_nWsiIndex = value;
                }
            }

            /// <summary>
            /// True when the other rectangle lies fully inside this one, edges included.
            /// </summary>
            public bool Contains(CollectionTileInfo existing)
            {
                return Left <= existing.Left &&
                       Top <= existing.Top &&
                       Left + Width >= existing.Left + existing.Width &&
                       Top + Height >= existing.Top + existing.Height;
            }

            /// <summary>
            /// A strict overlap test: rectangles that only share an edge, such as 0..100 and
            /// 100..200, do not intersect.
            /// </summary>
            public bool IntersectsWith(CollectionTileInfo existing)
            {
                return existing.Left < Left + Width && Left < existing.Left + existing.Width && existing.Top < Top + Height && Top < existing.Top + existing.Height;
            }
        }

        /// <summary>
        /// Placed rectangles in the same order as the sources, filled by CreateTileArrangement.
        /// </summary>
        private List<CollectionTileInfo> m_ctiTiles = new List<CollectionTileInfo>();

        public CollectionWsi(CollectionWsiConfig config) : base(config)
        {
            // Requirement checks
            if ((Config.WholeSlideImageSources?.Length ?? 0) == 0)
            {
                throw new WsiException(wsi_errors.wholeslideimagetiles_any_required_files_missing);
            }
            if (Config.CollectionRows <= 0)
            {
                throw new WsiException(wsi_errors.collectionrows_not_defined);
            }

            // Placement must come first, because it also sets MicrometresPerPixelX and Y; Width
            // and Height come from the farthest right and bottom edges of the placed sources.
            CreateTileArrangement();
            Width = m_ctiTiles.Max(v => v.Left + v.Width);
            Height = m_ctiTiles.Max(v => v.Top + v.Height);

            BackgroundColor = Color.White;

            // Frame and layer counts take the largest value among the sources; layers are counted
            // in each source's first time frame.
            int timeframeCount = Config.WholeSlideImageSources.Max(v => v.TimeFrames.Count);
            int layerCount = Config.WholeSlideImageSources.Max(v => v.TimeFrames.FirstOrDefault().Layers.Count);
            int colorCount = Config.WholeSlideImageSources.Max(v => v.TimeFrames.FirstOrDefault().Layers.Max(w => w.Channels.Count));

            List<Channel> combinedChannels = new List<Channel>();
            // Channels from the first layer of each source's first time frame are grouped by
            // Color, so sources sharing a color become one channel whose name joins their distinct
            // names with a comma, ignoring case; groups follow the order in which each color first
            // appears.
            foreach (var colorGroup in Config.WholeSlideImageSources.SelectMany(v => v.TimeFrames.FirstOrDefault()?.Layers.FirstOrDefault()?.Channels).GroupBy(v => v.Color))
            {
                string name = String.Join(wsi_constants.comma, colorGroup.Select(v => v.Name).Distinct(StringComparer.CurrentCultureIgnoreCase));
                combinedChannels.Add(new Channel()
                {
                    Name = name,
                    Color = colorGroup.Key
                });
            }

            TimeFrames = new List<TimeFrame>();
            for (int t = 0; t < timeframeCount; t++)
            {
                TimeFrame timeFrame = new TimeFrame(this, t);
                TimeFrames.Add(timeFrame);

                for (int l = 0; l < layerCount; l++)
                {
                    ImageLayer layer = new ImageLayer(l, timeFrame, Width, Height);
                    layer.LayerID = l;
                    timeFrame.Layers.Add(layer);
                    // Every layer gets its own Channel instances copied from the merged list, so
                    // channel positions in every layer match the merged order that ReadRegion
                    // looks up in TimeFrames[0].Layers[0].
                    foreach (var combined in combinedChannels)
                    {
                        var channel = new Channel()
                        {
                            Name = combined.Name,
                            Color = combined.Color
                        };

                        layer.Channels.Add(channel);
                    }
                }
            }
            FileFormat = wsi_constants.coll;
        }

        public override DateTime GetLastModifiedDate()
        {
            // The latest modification date among all sources.
            return Config.WholeSlideImageSources.Max(v => v.GetLastModifiedDate());
        }

        internal override byte[] GetDescription()
        {
            return new byte[0] { };
        }

        /// <summary>
        /// Builds a tile in collection coordinates at the given scale by fetching the overlapping
        /// part of every intersecting slide and drawing it at its offset. Returns null when the
        /// scaled size rounds to zero.
        /// </summary>
        internal override async Task<Bitmap> ReadRegion(int timeframe, int layer, ChannelRenderOption[] options, long left, long top, long width, long height, double scale)
        {
            // Output size is the requested size times scale, rounded; 500 by 300 at scale 0.25
            // gives 125 by 75.
            int resizedWidth = Convert.ToInt32(Math.Round(width * scale)), resizedHeight = Convert.ToInt32(Math.Round(height * scale));
            if (resizedWidth <= 0 || resizedHeight <= 0)
            {
                return null;
            }
            CollectionTileInfo rectangle = new CollectionTileInfo()
            {
                Left = left,
                Top = top,
                Width = width,
                Height = height
            };

            Bitmap result = new Bitmap(resizedWidth, resizedHeight, PixelFormat.Format32bppArgb);
            BitmapData resultData = result.LockBits(new Rectangle(0, 0, result.Width, result.Height), ImageLockMode.ReadWrite, result.PixelFormat);
            // Uses the strict overlap test, so sources that touch the rectangle only at an edge
            // are not read.
            var intersected = m_ctiTiles.Where(v => rectangle.IntersectsWith(v));
            foreach (var intersection in intersected)
            {
                // Ratio of source to collection micrometres per pixel; the collection uses the
                // smallest value, so this is at least 1. A source at 0.5 with the collection at
                // 0.25 gives 2, so one source pixel spans two collection pixels.
                double xUnits = Config.WholeSlideImageSources[intersection.WsiIndex].MicrometresPerPixelX / MicrometresPerPixelX;
                double yUnits = Config.WholeSlideImageSources[intersection.WsiIndex].MicrometresPerPixelY / MicrometresPerPixelY;

                // The requested rectangle relative to the placed source's top-left corner, still
                // in collection pixels.
                long intersectionLeft = left - intersection.Left,
                     intersectionTop = top - intersection.Top,
                     intersectionRight = (left + width) - intersection.Left,
                     intersectionBottom = (top + height) - intersection.Top;

                // Clamps the overlap to the source's extent: with the source placed at Left 1000,
                // 400 pixels wide with xUnits 2, and a request from 1200 to 1700, leftU is 200 and
                // rightU is min(800, 700), which is 700.
                long leftU = Math.Max(0, intersectionLeft);
                double rightU = Math.Min(Config.WholeSlideImageSources[intersection.WsiIndex].Width * xUnits, intersectionRight);

                long topU = Math.Max(0, intersectionTop);
                double bottomU = Math.Min(Config.WholeSlideImageSources[intersection.WsiIndex].Height * yUnits, intersectionBottom);

                // Sources with fewer time frames or layers than requested are skipped, so nothing
                // is written for their area.
                if (Config.WholeSlideImageSources[intersection.WsiIndex].TimeFrames.Count > timeframe &&
                    Config.WholeSlideImageSources[intersection.WsiIndex].TimeFrames[timeframe].Layers.Count > layer)
                {
                    ImageLayer curLayer = Config.WholeSlideImageSources[intersection.WsiIndex].TimeFrames[timeframe].Layers[layer];

                    var slotToOptionMap = new List<ChannelRenderOption>();

                    // Each option's Index refers to the merged channel list; it is rewritten to
                    // the position of the source channel with the same color, and options with no
                    // match in this source are dropped.
                    for (int j = 0; j < options.Length; j++)
                    {
                        var current = TimeFrames[0].Layers[0].Channels[options[j].Index];
                        var matching = curLayer.Channels.Select((v, i) => new Tuple<Channel, int>(v, i)).FirstOrDefault(v => v.Item1.Color == current.Color);
                        if (matching != null)
                        {
                            slotToOptionMap.Add(new ChannelRenderOption()
                            {
                                Clipping = options[j].Clipping,
                                Index = matching.Item2,
                                Color = options[j].Color,
                                Gamma = options[j].Gamma
                            });
                        }
                    }

                    // The source is read only when at least one requested channel exists in it.
                    if (slotToOptionMap.Count > 0)
                    {
                        using Bitmap tile = await Config.WholeSlideImageSources[intersection.WsiIndex].ReadRegion(timeframe, layer,
                            slotToOptionMap.ToArray(),
                            Convert.ToInt64(leftU / xUnits),
                            Convert.ToInt64(topU / yUnits),
                            Convert.ToInt64((rightU - leftU) / xUnits),
                            Convert.ToInt64((bottomU - topU) / yUnits), scale);

                        // Write Resulting WSI
                        long channelTargetX = leftU + intersection.Left - left;
                        // Offsets and sizes are in collection pixels and are multiplied by scale
                        // when copying; in the example, the source is read from its pixel 100 for
                        // 250 pixels and lands at target X 0 with a width of 500.
                        double targetWidth = rightU - leftU;
                        long channelTargetY = topU + intersection.Top - top;
                        double targetHeight = bottomU - topU;

                        // A null tile is skipped; after scaling, positions are rounded up and
                        // sizes are rounded to the nearest integer.
                        if (tile != null)
                        {
                            Imaging.FasterBitmaps.Copy(tile,
                                    resultData,
                                    Convert.ToInt32(Math.Ceiling(channelTargetX * scale)),
                                    Convert.ToInt32(Math.Ceiling(channelTargetY * scale)),
                                    Convert.ToInt32(targetWidth * scale),
                                    Convert.ToInt32(targetHeight * scale),
                                    false);
                        }
                    }
                }
            }
            // Unlocks the bits so the returned bitmap can be used by the caller.
            result.UnlockBits(resultData);
            return result;
        }

        #region Dispose
        /// <summary>
        /// Releases nothing, including the source slides.
        /// </summary>
        protected override void Dispose(bool freeManagedObjects)
        {
            return;
        }
        #endregion

        /// <summary>
        /// Lays out the sources in reading order. Horizontal layout fills rows left to right, while
        /// any other layout fills columns top to bottom. Each line holds count/rows items rounded
        /// up, with at least 1.
        /// </summary>
        private void CreateTileArrangement()
        {
            // Requirement checks
            if (Config.WholeSlideImageSources.Any(v => v.MicrometresPerPixelX == 0 || v.MicrometresPerPixelY == 0))
            {
                // A zero resolution would make the unit ratios below divide by zero.
                throw new WsiException(wsi_errors.wholeslideimagetiles_all_elements_micronsperpixelx_and_micronsperpixely_required);
            }
            // The smallest micrometres per pixel becomes the collection's unit, so the finest
            // source keeps its pixel size and coarser ones are enlarged by their ratio.
            double mpp_x = Config.WholeSlideImageSources.Min(v => v.MicrometresPerPixelX);
            double mpp_y = Config.WholeSlideImageSources.Min(v => v.MicrometresPerPixelY);
            MicrometresPerPixelX = mpp_x;
            MicrometresPerPixelY = mpp_y;

            // Rounded up, so there are no more lines than rows: 5 sources in 2 rows give 3 a line.
            int itemsPerRow = Convert.ToInt32(Math.Ceiling((double)Config.WholeSlideImageSources.Count() / Config.CollectionRows));
            itemsPerRow = Math.Max(1, itemsPerRow);

            // Running position plus the tallest and widest item on the current line.
            long curX = 0;
            long curY = 0;
            long maxH = 0;
            long maxW = 0;
            int itemCount = 0;
            foreach (WholeSlideImage element in Config.WholeSlideImageSources)
            {
                double xUnits = element.MicrometresPerPixelX / mpp_x,
                       yUnits = element.MicrometresPerPixelY / mpp_y;

                CollectionTileInfo pos = new CollectionTileInfo();
                // Positions and sizes go through Convert.ToInt32, so they must fit in an int or
                // the conversion throws.
                pos.Left = Convert.ToInt32(curX);
                pos.Top = Convert.ToInt32(curY);
                pos.Width = Convert.ToInt32(element.Width * xUnits);
                pos.Height = Convert.ToInt32(element.Height * yUnits);
                // Index into WholeSlideImageSources that ReadRegion uses to reach this source.
                pos.WsiIndex = itemCount;
                m_ctiTiles.Add(pos);

                maxH = Math.Max(maxH, Convert.ToInt32(element.Height * yUnits));
                maxW = Math.Max(maxW, Convert.ToInt32(element.Width * xUnits));

                // Horizontal layout moves along the row by the item width plus margin; any other
                // layout stacks the next item below this one.
                if (Config.CollectionLayout == CollectionWsiConfig.CollectionLayouts.Horizontal)
                {
                    curX += Convert.ToInt32(element.Width * xUnits) + Config.CollectionTileMargin;
                }
                else
                {
                    curY += Convert.ToInt32(element.Height * yUnits) + Config.CollectionTileMargin;
                }

                // A line ends after every itemsPerRow items: with 3 a line, horizontal layout
                // wraps after items 0 to 2, moving down by that line's tallest item plus margin
                // and back to X 0; other layouts move right by the widest item instead.
                if ((itemCount + 1) % itemsPerRow == 0)
                {
                    if (Config.CollectionLayout == CollectionWsiConfig.CollectionLayouts.Horizontal)
                    {
                        curY += maxH + Config.CollectionTileMargin;
                        curX = 0;
                    }
                    else
                    {
                        curX += maxW + Config.CollectionTileMargin;
                        curY = 0;
                    }
                    // Reset so each line's step depends only on its own items.
                    maxH = maxW = 0;
                }

                itemCount += 1;
            }
        }
    }
}
