/*
 * Holds the layout and appearance values for a printed sticker as a mutable struct: spacing
 * height, font size, top and bottom margins, two direction codes, letter spacing and a color
 * string. Each property reads and writes only its own backing field, with no checks or
 * conversions, so values are stored exactly as given. Because this is a value type, assigning it
 * copies every field, and changing a copy leaves the source unchanged.
 */
namespace Obsarix.Lib.Printing
{
    /// <summary>
    /// A default instance has every number at zero and Color null, so a caller cannot tell "not
    /// set" from a real zero.
    /// </summary>
    internal struct StickerSettings
    {
        /// <summary>Sticky Panel Interval Height</summary>
        private int intervalHeight;
        /// <summary>Font size</summary>
        private double fontSize;
        /// <summary>Top margin</summary>
        private double topMargin;
        /// <summary>Image Direction - Text of direction</summary>
        private int textDirection;
        /// <summary>Image Direction - Graphics of direction</summary>
        private int graphicsDirection;
        /// <summary>Bottom margin</summary>
        private double bottomMargin;
        /// <summary>Letter spacing</summary>
        private double letterSpacing;
        /// <summary>Sticker color, 000000, FF0000</summary>
        private string color;

        /// <summary>Sticky Panel Interval Height</summary>
        public int IntervalHeight
        {
            // Marking the getter readonly lets it be called on readonly fields or in parameters
            // without the compiler making a defensive copy.
            readonly get
            {
                return intervalHeight;
            }
            set
            {
                intervalHeight = value;
            }
        }

        /// <summary>Font size</summary>
        public double FontSize
        {
            readonly get
            {
                return fontSize;
            }
            set
            {
                fontSize = value;
            }
        }

        /// <summary>Top margin</summary>
        public double TopMargin
        {
            readonly get
            {
                return topMargin;
            }
            set
            {
                topMargin = value;
            }
        }

        /// <summary>Image Direction - Text of direction</summary>
        public int TextDirection
        {
            readonly get
            {
                return textDirection;
            }
            // Any int is accepted here; no range of valid direction codes is enforced.
            set
            {
                textDirection = value;
            }
        }

        /// <summary>Image Direction - Graphics of direction</summary>
        public int GraphicsDirection
        {
            readonly get
            {
                return graphicsDirection;
            }
            set
            {
                graphicsDirection = value;
            }
        }

        /// <summary>Bottom margin</summary>
        public double BottomMargin
        {
            readonly get
            {
                return bottomMargin;
            }
            set
            {
                bottomMargin = value;
            }
        }

        /// <summary>Letter spacing</summary>
        public double LetterSpacing
        {
            readonly get
            {
                return letterSpacing;
            }
            set
            {
                letterSpacing = value;
            }
        }

        /// <summary>Sticker color, 000000, FF0000</summary>
        public string Color
        {
            readonly get
            {
                return color;
            }
            // The setter does not check the format, so a null, empty or non-hex string is stored
            // unchanged.
            set
            {
                color = value;
            }
        }
    }
}
