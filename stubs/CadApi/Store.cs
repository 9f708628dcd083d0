// Stand-in for the CAD web service's data (not the real service): what seed.json holds, kept in memory. What the
// scripts read as it is stored uses their own models (Solvario.Fivem.Core.Models).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Solvario.Fivem.Core.Models;

namespace CadApi
{
    public class UserDepartment
    {
        public int DepartmentId { get; set; }
        public bool IsPrimary { get; set; }
        public string Identifier { get; set; }
        public Rank Rank { get; set; }
    }

    public class User
    {
        public int UserId { get; set; }
        public string Name { get; set; }
        public int? WebsiteId { get; set; }
        public string Steam { get; set; }
        public string Discord { get; set; }
        public bool IsWhitelisted { get; set; }
        public bool IsWhitelistedDev { get; set; }
        public List<UserDepartment> Departments { get; set; } = new();
        public List<string> Roles { get; set; } = new();
    }

    public class Character
    {
        public int CharacterId { get; set; }
        public int UserId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public DateTime DateOfBirth { get; set; }
        public string Gender { get; set; }
        public int DepartmentId { get; set; }
        public double CashOnHand { get; set; }
    }

    public class Ownership
    {
        public int CharacterPropertyId { get; set; }
        public int CharacterId { get; set; }
        public int PropertyId { get; set; }
    }

    public class BankAccount
    {
        public int BankAccountId { get; set; }
        public int CharacterId { get; set; }
        public string AccountName { get; set; }
        public string Bank { get; set; }
        public double Balance { get; set; }
    }

    public class Store
    {
        public string ApiKey { get; set; }
        public string Aop { get; set; }
        public List<Department> Departments { get; set; } = new();
        public List<User> Users { get; set; } = new();
        public List<Character> Characters { get; set; } = new();
        public List<CharacterLicense> Licenses { get; set; } = new();
        public List<PropertyAddress> Addresses { get; set; } = new();
        public List<Property> Properties { get; set; } = new();
        public List<Ownership> Ownerships { get; set; } = new();
        public List<Vehicle> Vehicles { get; set; } = new();
        public List<BankAccount> BankAccounts { get; set; } = new();

        public static Store Load(string path) =>
            JsonSerializer.Deserialize<Store>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web));

        public static int NextId<T>(IEnumerable<T> items, Func<T, int> id) => items.Select(id).DefaultIfEmpty(0).Max() + 1;

        public object UserView(User u) => new
        {
            u.UserId,
            u.Name,
            u.WebsiteId,
            u.IsWhitelisted,
            u.IsWhitelistedDev,
            Permissions = new string[0],
            UserDepartments = u.Departments.Select(d => new { d.DepartmentId, Department = Department(d.DepartmentId), d.IsPrimary, d.Identifier, d.Rank }),
            UserRoles = u.Roles.Select(r => new { RoleGroup = new { Name = r } }),
            Characters = Characters.Where(c => c.UserId == u.UserId).Select(CharacterView),
        };

        public object CharacterView(Character c) => new
        {
            c.CharacterId,
            c.UserId,
            c.FirstName,
            c.LastName,
            c.DateOfBirth,
            c.Gender,
            c.DepartmentId,
            Department = Department(c.DepartmentId),
            Licenses = Licenses.Where(l => l.CharacterId == c.CharacterId),
            c.CashOnHand,
        };

        public object OwnershipView(Ownership o) => new
        {
            o.CharacterPropertyId,
            o.CharacterId,
            Character = Characters.Where(c => c.CharacterId == o.CharacterId).Select(CharacterView).FirstOrDefault(),
            Property = Properties.FirstOrDefault(p => p.PropertyId == o.PropertyId),
        };

        public Department Department(int id) => Departments.FirstOrDefault(d => d.DepartmentId == id);
    }
}
