/*
 * Groups the image layers that belong to one time point of a whole slide image. The back reference
 * to the image, together with TimeID, is what lets each layer's region reads reach it.
 */
using System.Collections.Generic;

namespace Obsarix.Lib.Wsi
{
    public class TimeFrame
    {
        private int m_timeID;

        private WholeSlideImage m_wsi;

        private List<ImageLayer> m_layers;

        public TimeFrame(WholeSlideImage wsi, int id)
        {
            this.TimeID = id;
            this.Wsi = wsi;
            this.Layers = new List<ImageLayer>();
        }


        public int TimeID { get { return this.m_timeID; } set { this.m_timeID = value; } }
        public WholeSlideImage Wsi { get { return this.m_wsi; } set { this.m_wsi = value; } }
        public List<ImageLayer> Layers { get { return this.m_layers; } set { this.m_layers = value; } }
    }
}
