/*
 * Data shapes for a character and what it holds, filled from the CAD service's JSON; they carry no
 * logic.
 */
using System;
using System.Collections.Generic;

namespace Solvario.Fivem.Core.Models
{
    public class Character
    {
        public int CharacterId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public DateTime DateOfBirth { get; set; }
        public string Gender { get; set; }
        public int DepartmentId { get; set; }
        public Department Department { get; set; }
        public List<CharacterLicense> Licenses { get; set; }
        /// <summary>
        /// Nullable, so a response without cash leaves null here rather than 0.
        /// </summary>
        public double? CashOnHand { get; set; }
    }

    public class CharacterLicense
    {
        public int CharacterId { get; set; }
        public string LicenseType { get; set; }
        public DateTime IssuedAt { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public string DisplayId { get; set; }
    }

    /// <summary>
    /// This Vehicle shares its name with the CitizenFX game Vehicle, so code that imports both
    /// namespaces must qualify one of them.
    /// </summary>
    public class Vehicle
    {
        public int VehicleId { get; set; }
        public string LicensePlate { get; set; }
        public int CharacterId { get; set; }
    }

    public class BankAccount
    {
        public int BankAccountId { get; set; }
        public string AccountName { get; set; }
        public string Bank { get; set; }
        public double Balance { get; set; }
    }
}
