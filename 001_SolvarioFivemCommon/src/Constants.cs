/*
 * Holds the two string prefixes for debug and regular log lines.
 */
namespace Solvario.Fivem.Common
{
    public static class Constants
    {
        public const string DEBUG_LOG_PREFIX = "[PD - DEBUG]: ";
        public const string LOG_PREFIX = "[PD]: ";
    }
}
