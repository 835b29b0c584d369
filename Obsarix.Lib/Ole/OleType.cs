/*
 * Maps OLE property type codes to names. Only the numeric values matter, since members are not
 * declared in numeric order.
 */
using System;

namespace Obsarix.Lib.Ole
{
    /// <summary>
    /// The property types of the OLE property set format ([MS-OLEPS]).
    /// </summary>
    public enum OleType
    {
        Empty = 0,
        Null = 1,
        SignedByte = 16,
        Byte = 17,
        Int16 = 2,
        UInt16 = 18,
        Int32 = 3,
        UInt32 = 19,
        Int32B = 22,
        UInt32B = 23,
        Int64 = 20,
        UInt64 = 21,
        Float = 4,
        Double = 5,
        Boolean = 11,
        Error = 10,
        Currency = 6,
        Date = 7,
        FileTime = 0x40,
        ClassID = 0x48,
        ClipDataPointer = 0x47,
        UnicodeString = 8,
        SystemBlob = 0xfff,
        Blob = 0x41,
        BlobObject = 70,
        AnsiString = 30,
        UnicodeStringUserLocale = 0x1F,
        Unknown = 13,
        Dispatch = 9,
        Stream = 0x42,
        StreamedObject = 0x44,
        Storage = 0x43,
        StoredObject = 0x45,
        VersionedStream = 0x49,
        Decimal = 14,
        // Flags 
        Vector = 0x1000,
        Array = 0x2000,
        ByRef = 0x4000,
        Variant = 0xC,
        /// <summary>
        /// ANDing a code with TypeMask strips those flags, so 0x1008 &amp; 0xFFF gives 8,
        /// UnicodeString; SystemBlob has this same value, 0xFFF.
        /// </summary>
        TypeMask = 0xFFF
    }
}
