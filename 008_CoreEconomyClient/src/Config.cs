/*
 * A fixed list of ATMs and bank tellers: each entry gives a position, whether it is an ATM, its
 * bank and whether it shows a blip.
 */
using System.Collections.Generic;

namespace Core.Economy.Shared.Common
{
    /// <summary>
    /// An ATM or a bank teller. T is the bank: 1 Fleeca, 2 Maze Bank, 3 any other.
    /// </summary>
    public class EconomyLocation
    {
        /// <summary>
        /// The LocationIds in the list run from 1 to 5 with no repeats.
        /// </summary>
        public int LocationId { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public bool IsATM { get; set; }
        public int T { get; set; }
        public bool displaysBlip { get; set; }
    }

    public static class Config
    {
        /// <summary>
        /// readonly only fixes the list reference: entries can still be added, removed or changed
        /// at run time, and every reader sees the change.
        /// </summary>
        public static readonly List<EconomyLocation> EconomyLocations = new List<EconomyLocation>
        {
            new EconomyLocation { LocationId = 1, X = 147.4f, Y = -1035.8f, Z = 29.3f, IsATM = true, T = 1, displaysBlip = true },
            new EconomyLocation { LocationId = 2, X = 149.4f, Y = -1040.5f, Z = 29.4f, IsATM = false, T = 1, displaysBlip = true },
            new EconomyLocation { LocationId = 3, X = -1305.4f, Y = -706.4f, Z = 25.3f, IsATM = true, T = 2, displaysBlip = true },
            new EconomyLocation { LocationId = 4, X = 243.2f, Y = 224.6f, Z = 106.3f, IsATM = false, T = 3, displaysBlip = true },
            new EconomyLocation { LocationId = 5, X = 89.8f, Y = 2.4f, Z = 68.3f, IsATM = true, T = 3, displaysBlip = false },
        };
    }
}
