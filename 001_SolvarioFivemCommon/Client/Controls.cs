/*
 * Checks whether a game control was pressed on this frame: each helper casts its enum member to
 * the control id and passes it, with the caller's control group, to the native check.
 */
using CitizenFX.Core.Native;

namespace Solvario.Fivem.Common.Client
{
    public enum Control
    {
        Context = 51,
    }

    public static class Controls
    {
        /// <summary>
        /// Keys by their game control ids.
        /// </summary>
        public enum Keys
        {
            E = 38,
            Y = 246,
            N = 249,
        }

        public static bool IsKeyJustPressed(Keys key, int group) => API.IsControlJustPressed(group, (int)key);

        public static bool IsControlJustPressed(Control control, int group) => API.IsControlJustPressed(group, (int)control);
    }
}
