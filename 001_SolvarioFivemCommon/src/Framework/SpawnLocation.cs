namespace Solvario.Fivem.Core.Framework.Common
{
    /// <summary>
    /// A named place the character screen offers to spawn at.
    /// </summary>
    public class SpawnLocation
    {
        public string Name { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }
}
