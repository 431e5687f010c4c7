/*
 * Flag values for read and write access; ReadWritable sets both bits.
 */
using System;

namespace utilities
{
    [Flags]
    public enum Accessiable : ushort
    {
        Unknown = 0,
        Readable = 1,
        Writeable = 2,
        ReadWritable = Readable | Writeable,
    }
}
