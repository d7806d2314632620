/*
 * Holds one pixel's X, Y, Z position and per-channel values, and either sums them or writes them
 * as one tab-separated line.
 */
using System.Collections.Generic;
using System.Linq;

namespace Pelmemex.IMC.Contracts
{
    public struct ImageRow
    {
        const string dlmS = "\t";
        public List<ChannelIndex> ChannelIndex { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }

        public float GetTotalIonCurrent()
        {
            return this.ChannelIndex.Sum(channel => channel.Value);
        }

        /// <summary>
        /// Output is three zeros, then X, Y, Z, then the channel values in list order, so X=1, Y=2,
        /// Z=0 with values 5 and 7 gives 0,0,0,1,2,0,5,7 joined by tabs.
        /// </summary>
        public string ToTsv()
        {
            return "0" + dlmS +
                "0" + dlmS +
                "0" + dlmS +
                X + dlmS +
                Y + dlmS +
                Z + dlmS +
                string.Join(dlmS, ChannelIndex.Select(x => x.Value));
        }
    }
}
