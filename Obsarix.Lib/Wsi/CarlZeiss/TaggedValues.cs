using System;
using System.IO;
using System.Text;

namespace Obsarix.Lib.Wsi.CarlZeiss
{
    /// <summary>
    /// Reads the tagged values of ZVI streams: an OLE variant type (16 bits) and its value, 32-bit
    /// integers (VT_I2/I4 and unsigned), doubles (VT_R8) and strings (VT_BSTR: a 32-bit byte length
    /// and UTF-16 text). Each reader starts at position and moves it past the value.
    /// </summary>
    public static class TaggedValues
    {
        private static object ReadTagged(Stream stream, ref long position)
        {
            stream.Seek(position, SeekOrigin.Begin);
            var reader = new BinaryReader(stream, Encoding.Unicode, true);
            object value;
            switch ((Ole.OleType)reader.ReadInt16())
            {
                case Ole.OleType.Empty: value = null; break;
                case Ole.OleType.Int16: value = (int)reader.ReadInt16(); break;
                case Ole.OleType.UInt16: value = (int)reader.ReadUInt16(); break;
                case Ole.OleType.Int32:
                case Ole.OleType.UInt32:
                case Ole.OleType.Int32B:
                case Ole.OleType.UInt32B: value = reader.ReadInt32(); break;
                case Ole.OleType.Double: value = reader.ReadDouble(); break;
                case Ole.OleType.UnicodeString: value = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadInt32())).TrimEnd('\0'); break;
                default: throw new WsiException(Literals.UnexpectedHeaderValue);
            }
            position = stream.Position;
            return value;
        }

        public static int ReadTaggedInt32(this Stream stream, ref long position)
        {
            return Convert.ToInt32(ReadTagged(stream, ref position) ?? 0);
        }

        public static double ReadTaggedDouble(this Stream stream, ref long position)
        {
            return Convert.ToDouble(ReadTagged(stream, ref position) ?? 0.0);
        }

        public static string ReadString(this Stream stream, ref long position)
        {
            return Convert.ToString(ReadTagged(stream, ref position));
        }

        /// <summary>
        /// Any tagged value, for a tag list whose values are of several types.
        /// </summary>
        public static object ReadTaggedValue(this Stream stream, ref long position)
        {
            return ReadTagged(stream, ref position);
        }
    }
}
