/*
 * Groups channels under a layer id; the channel list starts empty, and only subclasses may replace
 * it.
 */
using System.Collections.Generic;

namespace RENNEDOR.Start.Models
{
    public class ImageLayer
    {

        public ImageLayer()
        {
            this.Channels = new List<Channel>();
        }

        public int LayerID { get; set; }

        public List<Channel> Channels { get; protected set; }
    }
}
