/*
 * Parses a semicolon-separated tile header into grid position, downsample factor, channel and
 * focal plane, and keeps the raw header text; Offset and Length are left at zero for callers to
 * assign.
 */
using System;
using System.Globalization;


namespace Obsarix.Lib.Wsi.Sakura
{
    public class Tile
    {
        public Tile(string header)
        {
            // Any part count other than five, a mismatched identifier, or a location without
            // exactly one '|' throws WsiException, and non-numeric fields throw from int.Parse.
            string[] header_parts = header.Split(';');
            if (header_parts.Length != 5)
                throw new WsiException(Localization.SAKURA_TILE_INCORRECT_HEADER);
            string tile_id = header_parts[0];
            if (!tile_id.Equals(Localization.SAKURA_TILE_IDENTIFIER, StringComparison.InvariantCultureIgnoreCase))
                throw new WsiException(Localization.SAKURA_TILE_INCORRECT_HEADER);
            string[] loc = header_parts[1].Split('|');
            if (loc.Length != 2)
                throw new WsiException(Localization.SAKURA_TILE_INCORRECT_HEADER);
            int ds = int.Parse(header_parts[2], CultureInfo.InvariantCulture);

            // Integer division scales the location down, so "1024|512" with factor 4 gives X 256
            // and Y 128; a factor of 0 throws DivideByZeroException.
            this.X = int.Parse(loc[0], CultureInfo.InvariantCulture) / ds;
            this.Y = int.Parse(loc[1], CultureInfo.InvariantCulture) / ds;
            this.DownSampleFactor = ds;
            this.Channel = int.Parse(header_parts[3], CultureInfo.InvariantCulture);
            this.FocalPlane = int.Parse(header_parts[4], CultureInfo.InvariantCulture);
            this.Header = header;
        }
        public int X { get; set; }
        public int Y { get; set; }
        public int Channel { get; set; }
        public int FocalPlane { get; set; }
        public long Offset { get; set; }
        public double DownSampleFactor { get; set; }
        public long Length { get; set; }
        public string Header { get; private set; }
    }
}
