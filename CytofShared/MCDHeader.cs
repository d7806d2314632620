/*
 * Serializable record holding one long, SchemasOffset, which the constructor sets to zero.
 */
using System;

namespace CytofShared
{
    [Serializable]
    public class MCDHeader
    {
        public MCDHeader()
        {
            this.SchemasOffset = 0;
        }

        public long SchemasOffset { get; set; }
    }
}
