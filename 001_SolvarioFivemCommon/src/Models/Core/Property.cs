/*
 * Property records from the CAD. CharacterProperty ties a character to one property.
 * PropertiesMenu matches Property.PropertyId against ownerships to decide what can still be
 * bought, and it sells by CharacterPropertyId.
 */
namespace Solvario.Fivem.Core.Models
{
    public class CharacterProperty
    {
        public int CharacterPropertyId { get; set; }
        public int CharacterId { get; set; }
        public Character Character { get; set; }
        public Property Property { get; set; }
    }

    public class Property
    {
        public int PropertyId { get; set; }
        public int AddressId { get; set; }
        public string PropertyName { get; set; }
        public Coordinate Coordinate { get; set; }
        public bool PropertyHasIPL { get; set; }
        public string PropertyIPL { get; set; }
    }

    public class PropertyAddress
    {
        public int AddressId { get; set; }
        public Coordinate Coordinate { get; set; }
    }

    /// <summary>
    /// A position plus a heading; Property and PropertyAddress each carry one.
    /// </summary>
    public class Coordinate
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public float Heading { get; set; }
    }
}
