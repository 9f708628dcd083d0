/*
 * Holds shared read-only lists of lowercase words for recognizing yes and no replies, plus two
 * integer Y limits.
 */
using System.Collections.Generic;

namespace Solvario.Fivem.Common {
    public class Globals {

        public static readonly IReadOnlyList<string> ACCEPT_WORDS = new List<string>(new string[] {
            "yes", "y", "1", "true", "t", "accept", "a", "yep"
        });

        public static readonly IReadOnlyList<string> DENY_WORDS = new List<string>(new string[] {
            "no", "n", "0", "false", "f", "deny", "d", "nope"
        });

        public const int BC_MIN_Y = 680;
        public const int LS_MAX_Y = 1950;
    
    }
}
