/*
 * Holds the badge and license card data that Main builds from character and user records,
 * serializes with Stringify and parses back for display. LicenseType names match the string
 * license types on character license records.
 */
using System;
using System.Linq;
using Solvario.Fivem.Core.Models;

namespace Solvario.Fivem.ShowId.Client.Models
{
	public class Badge
	{
		public string FirstName { get; set; }

		public string LastName { get; set; }

		public int DepartmentId { get; set; }

		public string PhoneNumber { get; set; }

		public int? WebsiteId { get; set; }

		public string UnitNumber { get; set; }

		public string Rank { get; set; }

		#region Constructors

		/// <summary>
		/// Unit number and rank come from the user's first department entry whose id matches the
		/// character's department; First throws if there is none. The number argument becomes the
		/// PhoneNumber text.
		/// </summary>
		public Badge(Character character, User user, int number)
		{
			FirstName = character.FirstName;

			LastName = character.LastName;

			DepartmentId = character.DepartmentId;

			PhoneNumber = $"{number}";

			WebsiteId = user.WebsiteId;

			UnitNumber = user.UserDepartments.First(d => d.DepartmentId == character.DepartmentId).Identifier;

			Rank = user.UserDepartments.First(d => d.DepartmentId == character.DepartmentId).Rank.RankName;
		}

		public Badge()
		{

		}

		#endregion
	}

	public class License
	{
		public string FirstName { get; set; }

		public string LastName { get; set; }

		public DateTime Dob { get; set; }

		public string Gender { get; set; }

		public DateTime Issued { get; set; }

		public DateTime? Expires { get; set; }

		/// <summary>
		/// The full constructor overwrites Class and Endorsements from the extras, while Address
		/// and Restrictions always keep these defaults.
		/// </summary>
		public string Class { get; set; } = "C";

		public string Endorsements { get; set; } = "M1";

		public string LicenseId { get; set; }

		public string Address { get; set; } = "999 Jode Lane Los Santos, SA 99999";

		public string Restrictions { get; set; } = "None";

		public string DisplayId { get; set; }

		public LicenseType LicenseType { get; set; }

		#region Constructors

		public License(LicenseType type, Character ch, CharacterLicense license, LicenseExtras licenseExtras)
		{
			FirstName = ch.FirstName;

			LastName = ch.LastName;

			Dob = ch.DateOfBirth;

			Gender = ch.Gender;

			Issued = license.IssuedAt;

			Expires = license.ExpiresAt;

			// "A" followed by the character id zero-padded to 8 digits, so id 42 gives
			// "A00000042".
			LicenseId = $"A{ch.CharacterId:D8}";

			DisplayId = license.DisplayId;

			LicenseType = type;

			Class = licenseExtras.Class;

			Endorsements = licenseExtras.Endorsements;
		}

		public License()
		{

		}

		#endregion
	}

	public class LicenseExtras
	{
		public string Class { get; set; } = "C";

		public string Endorsements { get; set; } = "M1";
	}

	/// <summary>
	/// Main matches these names, as strings, against the LicenseType of each character license
	/// record.
	/// </summary>
	public enum LicenseType
	{
		DRIVERS,
		CDL,
		HUNTING,
		BOATING,
		CCW
	}
}
