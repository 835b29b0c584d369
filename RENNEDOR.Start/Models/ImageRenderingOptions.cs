/*
 * Holds overall contrast, gamma and brightness, plus per-channel visibility, clipping, colour and
 * gamma. The nullable values tell "unset" apart from zero. Channels has no initializer, so it
 * stays null until set.
 */
using System.Collections.Generic;

namespace RENNEDOR.Start.Models
{

    public class ImageRenderingOptions
    {

        public class ImageChannelRenderingOptions
        {
            public bool Visible { get; set; }
            public double[] Clipping { get; set; }
            public string ChannelColor { get; set; }
            public double? Gamma { get; set; }
        }

        public List<ImageChannelRenderingOptions> Channels { get; set; }

        public double? Contrast { get; set; }

        public double? Gamma { get; set; }

        public double? Brightness { get; set; }
    }
}
