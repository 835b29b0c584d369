/*
 * A time point, keyed by TimeID, with its image layers; Layers starts empty.
 */
using System.Collections.Generic;

namespace RENNEDOR.Start.Models
{
    public class TimeFrame
    {

        public TimeFrame()
        {
            this.Layers = new List<ImageLayer>();
        }

        public int TimeID { get; set; }

        public List<ImageLayer> Layers { get; protected set; }
    }
}
