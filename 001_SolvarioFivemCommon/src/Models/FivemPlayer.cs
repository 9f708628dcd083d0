/*
 * Immutable holder for a player's handle, name, user id, license and staff flag; the constructor
 * sets each once and nothing can change them afterwards.
 */
namespace Solvario.Fivem.Common.Models
{
    public class FivemPlayer
    {
        public FivemPlayer(int handle, string name, int userId, string license, bool isStaff)
        {
            Handle = handle;
            Name = name;
            UserId = userId;
            License = license;
            IsStaff = isStaff;
        }
        
        public int Handle { get; }
        public string Name { get; }
        public int UserId { get; }
        public string License { get; }
        public bool IsStaff { get; }
    }
}
