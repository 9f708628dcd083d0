using System.Collections.Generic;
using System.Linq;

namespace Solvario.Fivem.Core.Models
{
    /// <summary>
    /// A CAD user account, as the CAD service sends it.
    /// </summary>
    public class User
    {
        public int UserId { get; set; }
        public string Name { get; set; }
        public int? WebsiteId { get; set; }
        public List<UserDepartment> UserDepartments { get; set; } = new List<UserDepartment>();
        public List<Character> Characters { get; set; } = new List<Character>();

        /// <summary>
        /// The rank the user holds in that department, or null when the user is not in it.
        /// </summary>
        public Rank GetRankForDepartment(int departmentId)
        {
            return UserDepartments?.FirstOrDefault(d => d.DepartmentId == departmentId)?.Rank;
        }
    }

    public class UserDepartment
    {
        public int DepartmentId { get; set; }
        public Department Department { get; set; }
        public bool IsPrimary { get; set; }
        public string Identifier { get; set; }
        public Rank Rank { get; set; }
    }

    public class Department
    {
        public int DepartmentId { get; set; }
        public string ShortName { get; set; }
        public int Type { get; set; }
        public bool IsInGame { get; set; }
    }

    public class Rank
    {
        public string RankName { get; set; }
        public double Salary { get; set; }
    }

    public class UserRole
    {
        public RoleGroup RoleGroup { get; set; }
    }

    public class RoleGroup
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// A player's framework preferences, kept on the client.
    /// </summary>
    public class FrameworkUserSettings
    {
        public string CurrentFrameworkVersion { get; set; }
        public bool IsCloudSpawningEnabled { get; set; }
        public bool IsDarkModeEnabled { get; set; }
    }
}
