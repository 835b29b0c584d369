namespace Obsarix.Lib.Wsi.CarlZeiss.Czi
{
    /// <summary>
    /// A channel of a CZI image with its display setting: the low and high ends of the shown
    /// range (fractions of the pixel range), the gamma and the significant bits.
    /// </summary>
    public class CziChannel : Channel
    {
        public int Index { get; set; }
        public double Low { get; set; }
        public double High { get; set; } = 1;
        public double Gamma { get; set; } = 1;
        public int? BitCount { get; set; }
    }
}
