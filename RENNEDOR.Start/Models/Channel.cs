/*
 * Describes one image channel; exposure time and emission wavelength can be set only from inside
 * this assembly.
 */
namespace RENNEDOR.Start.Models
{

    public class Channel
    {

        public int ChannelID { get; set; }

        public string Color { get; set; }

        public string Name { get; set; }

        public int ExposureTime { get; internal set; }

        public int EmmissionWaveLength { get; internal set; }
    }
}
