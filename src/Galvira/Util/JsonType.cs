using System;

namespace Galvira.Util
{
    public enum JsonType
    {
        // do not reorder, enum values are serialized into preferences string

        Null = 0,
        /// <summary>
        /// Implicit numbering runs from Object = 1 through Boolean = 5.
        /// </summary>
        Object,
        Array,
        String,
        Number,
        Boolean
    }
}
