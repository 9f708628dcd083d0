/*
 * Holds the whitelist lookup response: user identity, separate flags for normal and dev servers,
 * and department and role lists that drive permission-group grants.
 */
using Solvario.Fivem.Core.Models;
using System.Collections.Generic;

namespace Solvario.Fivem.Whitelist.Server.Models
{
    public class WhitelistItem
    {
        public int UserId { get; set; }
        public string Name { get; set; }
        public bool IsWhitelisted { get; set; }
        public bool IsWhitelistedDev { get; set; }
        public List<string> Permissions { get; set; }
        public List<UserDepartment> UserDepartments { get; set; }
        public List<UserRole> UserRoles { get; set; }
    }
}
