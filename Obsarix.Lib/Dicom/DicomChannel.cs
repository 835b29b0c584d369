/*
 * Builds an RGB palette from a palette color sequence, taking the first descriptor and data
 * element for each of the red, green and blue channels, then maps a pixel value to a color through
 * those three tables.
 */
using System.Linq;

namespace Obsarix.Lib.Dicom
{
    public class DicomChannel
    {
        public DicomChannel(DataSequence paletteColorSequence, string name)
        {
            this.Name = name;

            // First throws InvalidOperationException when no element has the tag, so all six tags
            // must be present for construction to succeed.
            this.RedDescriptor = paletteColorSequence.FindElements(
                DataElement.ElementTag.RedPaletteColorLookupTableDescriptor).First().GetUInt16Array();
            this.GreenDescriptor = paletteColorSequence.FindElements(
                DataElement.ElementTag.GreenPaletteColorLookupTableDescriptor).First().GetUInt16Array();
            this.BlueDescriptor = paletteColorSequence.FindElements(
                DataElement.ElementTag.BluePaletteColorLookupTableDescriptor).First().GetUInt16Array();

            this.RedTable = paletteColorSequence.FindElements(
                DataElement.ElementTag.RedPaletteColorLookupTableData).First().GetUInt16Array();
            this.GreenTable = paletteColorSequence.FindElements(
                DataElement.ElementTag.GreenPaletteColorLookupTableData).First().GetUInt16Array();
            this.BlueTable = paletteColorSequence.FindElements(
                DataElement.ElementTag.BluePaletteColorLookupTableData).First().GetUInt16Array();
        }

        public string Name { get; protected set; }

        protected ushort[] RedDescriptor { get; set; }
        protected ushort[] GreenDescriptor { get; set; }
        protected ushort[] BlueDescriptor { get; set; }
        protected ushort[] RedTable { get; set; }
        protected ushort[] GreenTable { get; set; }
        protected ushort[] BlueTable { get; set; }

        public System.Drawing.Color GetColor(int value)
        {
            // The value indexes each table directly, so it must lie within every table's bounds or
            // an IndexOutOfRangeException is thrown.
            ushort red = this.RedTable[value];
            ushort green = this.GreenTable[value];
            ushort blue = this.BlueTable[value];
            // Entries of 16 bits (the descriptor's third value) are scaled to bytes.
            return System.Drawing.Color.FromArgb(red >> (this.RedDescriptor[2] - 8), green >> (this.GreenDescriptor[2] - 8), blue >> (this.BlueDescriptor[2] - 8));
        }

    }
}
