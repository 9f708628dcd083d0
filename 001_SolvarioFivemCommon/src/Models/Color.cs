namespace Solvario.Fivem.Common.Models
{
    /// <summary>
    /// An RGB colour, each component 0 to 255.
    /// </summary>
    public class Color
    {
        public Color(int red, int green, int blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        public int Red { get; set; }
        public int Green { get; set; }
        public int Blue { get; set; }
    }
}
