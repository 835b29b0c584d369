namespace Obsarix.Lib.Wsi
{
    /// <summary>
    /// How a channel is shown: tinted with its colour, or as plain intensity.
    /// </summary>
    public enum ChannelView
    {
        Pseudo,
        Gray
    }

    /// <summary>
    /// How one channel of a region is rendered: which channel, the tint that overrides the
    /// channel's colour (-1 for none), the clipping window and the gamma.
    /// </summary>
    public class ChannelRenderOption
    {
        private int m_index;
        private int m_color = -1;
        private double? m_gamma;
        private ChannelClipping m_clipping;
        private ChannelView m_view = ChannelView.Pseudo;

        public ChannelRenderOption()
        {
        }

        public ChannelRenderOption(int index)
        {
            this.Index = index;
        }

        public int Index { get { return this.m_index; } set { this.m_index = value; } }

        /// <summary>
        /// ARGB tint; -1 or opaque black means the channel's own colour.
        /// </summary>
        public int Color { get { return this.m_color; } set { this.m_color = value; } }

        public double? Gamma { get { return this.m_gamma; } set { this.m_gamma = value; } }

        public ChannelClipping Clipping { get { return this.m_clipping; } set { this.m_clipping = value; } }

        public ChannelView View { get { return this.m_view; } set { this.m_view = value; } }

        /// <summary>
        /// The intensity is multiplied by the tint in the pseudo-colour view.
        /// </summary>
        public bool Colorize { get { return this.View == ChannelView.Pseudo; } }

        /// <summary>
        /// The intensity window, Min and Max as fractions from 0 to 1.
        /// </summary>
        public class ChannelClipping
        {
            private double m_min;
            private double m_max;

            public ChannelClipping(double min, double max)
            {
                this.Min = min;
                this.Max = max;
            }

            public double Min { get { return this.m_min; } set { this.m_min = value; } }

            public double Max { get { return this.m_max; } set { this.m_max = value; } }
        }
    }
}
