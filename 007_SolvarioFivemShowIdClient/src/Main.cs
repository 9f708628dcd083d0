/*
 * Lets a player show an ID card or badge to another player, and draws the cards this client is
 * shown. The constructor registers chat hints, and framework events keep the current user and
 * character loaded, rebuilding one license card per type the character holds. Each show handler
 * picks a recipient, either a given player handle or the nearest eligible player. It checks the
 * character, plays the wallet animation and sends the serialized card through a server event. The
 * display handlers parse incoming card text, fetch the sender's headshot and draw the card. The
 * last license received is kept so /viewlastid can draw it again.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using CitizenFX.Core;
using CitizenFX.Core.Native;
using Solvario.Fivem.Core.Models;
using Solvario.Fivem.Common;
using Solvario.Fivem.Common.Client;
using Solvario.Fivem.ShowId.Client.Models;

using Screen = CitizenFX.Core.UI.Screen;
using System.Collections.Generic;

namespace Solvario.Fivem.ShowId.Client
{
	public class Main : ClientCommonScript
	{
		#region Constants

		/// <summary>
		/// Animation dictionary and clip that PassWallet plays for 2.7 seconds while the wallet
		/// prop is attached to the ped.
		/// </summary>
		internal const string ID_ANIM_DICT = "random@atm_robbery@return_wallet_male";

		internal const string ID_ANIM_NAME = "return_wallet_positive_b_player";

		/// <summary>
		/// Prop spawned at the ped and deleted 2 seconds later by PassWallet.
		/// </summary>
		internal readonly Model WALLET_MODEL = new Model("prop_ld_wallet_01");

		#endregion
		#region Variables

		/// <summary>
		/// Source of the fake identity's random birth month and day, card dates and character id.
		/// </summary>
		private readonly Random _random = new Random();

        #endregion
        #region Fields

        /// <summary>
        /// Portal account parsed from UserChanged; badge building reads it, and it stays null until
        /// that event arrives.
        /// </summary>
        internal User _user;

		internal Badge _badge;

		internal Character _character;

		/// <summary>
		/// Replaced on every fake showing, so each fake card gets a newly rolled identity and
		/// dates.
		/// </summary>
		internal Character _previousFakeCharacter;

		internal CharacterLicense _previousFakeCharacterLicense;

		/// <summary>
		/// One entry per LicenseType the character holds, rebuilt on every character change.
		/// Indexing a type the character does not hold throws.
		/// </summary>
		internal readonly Dictionary<LicenseType, License> _licenses = new Dictionary<LicenseType, License>();

		/// <summary>
		/// Sender handle, fake flag and raw card text of the last license received; OnDisplayId
		/// sets all three and /viewlastid replays them.
		/// </summary>
		internal int _lastPlayer;

		internal bool _lastIdFake;

		internal string _lastLicense;
		#endregion
		#region Public methods

		/// <summary>
		/// Only registers chat hints for the commands.
		/// </summary>
		public Main()
		{
			TriggerEvent("chat:addSuggestion", "/id", "Shows your character's Name and Date of Birth.");
			TriggerEvent("chat:addSuggestion", "/showbadge", "Shows your badge to a nearby player.");
			TriggerEvent("chat:addSuggestion", "/showid", "Shows your license to a nearby player.");
			TriggerEvent("chat:addSuggestion", "/showfakeid", "Shows your license to a nearby player.");
			TriggerEvent("chat:addSuggestion", "/viewlastid", "Review the last license you were shown.");
		}

		[Command("id")]
		internal void OnId()
		{
			// Before any character is loaded, /id does nothing at all.
			if (_character == null)
			{
				return;
			}

			Screen.ShowNotification($"~o~Name: {_character.FirstName} {_character.LastName}\nDOB: {_character.DateOfBirth.ToShortDateString()}", true);
		}

		[Command("viewlastid")]
		internal void OnShowLastId()
		{
			if (_lastLicense == null)
			{
				Screen.ShowNotification("~r~You have not been shown a license yet.", true);
				return;
			}

			// The replay goes through the normal draw path, so the headshot is taken again from
			// the stored sender handle.
			OnDisplayId(_lastLicense, _lastIdFake, _lastPlayer);
		}

        #endregion
        #region Private methods

        internal async Task DisplayIdTick()
		{
			await Delay(await GetBestPerformanceInterval());
		}

		[EventHandler("PD:Client:ShowId:Display")]
		internal void OnShowId(int recipientHandle)
		{
			LicenseType license = LicenseType.DRIVERS;

			Player recipientPlayer;

			// A handle of zero means the nearest eligible player is chosen automatically.
			if (recipientHandle == 0)
			{
				recipientPlayer = Players.Where(p =>
				{
					if (p != null)
					{
						if (p.Character.Exists())
						{
							if (p != ClientPlayer)
							{
								// The distance is squared and in 2D, so 30 allows a radius of
								// about 5.48 units, with height ignored.
								if (p.Character.Position.DistanceToSquared2D(ClientPed.Position) <= 30f)
								{
									// When this client is in a vehicle, players in that same
									// vehicle are skipped; on foot, any nearby player qualifies.
									return !ClientCurrentVehicle.Exists() || p.Character.CurrentVehicle != ClientCurrentVehicle;
								}
							}
						}
					}
					// Candidates are ordered by true 3D distance, so the nearest one wins; with no
					// candidates, FirstOrDefault yields null.
					return false;
				}).OrderBy((p) => p.Character.Position.DistanceTo(ClientPed.Position)).FirstOrDefault();
			}
			else
			{
				// A nonzero handle is used directly as an index into Players.
				recipientPlayer = Players[recipientHandle];
			}

			if (recipientPlayer == null)
			{
				Screen.ShowNotification("~r~No one found to show your license to.", true);
				return;
			}

			if (_character == null)
			{
				Screen.ShowNotification("~r~Unable to find your character. Please ensure it is a civilian character setup through the framework and DMV with a license.", true);
				return;
			}

			CharacterLicense driversLicense = _character.Licenses?.FirstOrDefault(x => x.CharacterId == _character.CharacterId &&
																								x.LicenseType == LicenseType.DRIVERS.ToString());

			if (driversLicense != null)
			{
				Screen.ShowNotification($"~o~Drivers License\nName: {_character.FirstName} {_character.LastName}\nDOB: {_character.DateOfBirth.ToShortDateString()}", false);

				PassWallet();

				// Sends the drivers card prebuilt in OnCharacterChanged rather than building a new
				// one; false marks it as genuine.
				TriggerServerEvent("PD:Server:ShowId:Display", recipientPlayer.ServerId, _licenses[license].Stringify(), false);
			}
			else
			{
				Screen.ShowNotification("~r~You do not have a Drivers License. Create one with \"/dmv\", then resleect the character.", true);
			}
		}

		[EventHandler("PD:Client:ShowId:DisplayFake")]
		internal void OnShowFakeId(int recipientHandle)
		{
			Player recipientPlayer;

			if (recipientHandle == 0)
			{
				recipientPlayer = Players.Where(p =>
				{
					if (p != null)
					{
						if (p.Character.Exists())
						{
							if (p != ClientPlayer)
							{
								if (p.Character.Position.DistanceToSquared2D(ClientPed.Position) <= 30f)
								{
									return !ClientCurrentVehicle.Exists() || p.Character.CurrentVehicle != ClientCurrentVehicle;
								}
							}
						}
					}
					return false;
				}).OrderBy((p) => p.Character.Position.DistanceTo(ClientPed.Position)).FirstOrDefault();
			}
			else
			{
				recipientPlayer = Players[recipientHandle];
			}

			if (recipientPlayer != null)
			{
				if (_character != null)
				{
					CharacterLicense driversLicense = _character.Licenses?.FirstOrDefault(x => x.CharacterId == _character.CharacterId &&
																									x.LicenseType == LicenseType.DRIVERS.ToString());

					if (driversLicense != null)
					{
						// The fake keeps the real birth year and gender, rolls a random month and
						// day, takes a name from Persona by gender, and rolls an id from 1 to
						// 9998.
						_previousFakeCharacter = new Character()
						{
							DateOfBirth = new DateTime(_character.DateOfBirth.Year, _random.Next(1, 12), _random.Next(1, 28)),
							Gender = _character.Gender,
							FirstName = Persona.GetFirstName(_character.Gender == "M"),
							LastName = Persona.GetLastName(),
							CharacterId = _random.Next(1, 9999)
						};

						// Issued 1 to 7 years before and expiring 1 to 7 years after the current
						// year; capping the day below 28 keeps the date valid in any month.
						_previousFakeCharacterLicense = new CharacterLicense()
						{
							CharacterId = _previousFakeCharacter.CharacterId,
							IssuedAt = new DateTime(DateTime.Now.Year - _random.Next(1, 8), _random.Next(1, 12), _random.Next(1, 28)),
							ExpiresAt = new DateTime(DateTime.Now.Year + _random.Next(1, 8), _random.Next(1, 12), _random.Next(1, 28))
						};

						Screen.ShowNotification($"~o~Fake ID\nName: {_previousFakeCharacter.FirstName} {_previousFakeCharacter.LastName}\nDOB: {_previousFakeCharacter.DateOfBirth.ToShortDateString()}", false);

						PassWallet();

						// The fake card uses the default drivers extras and is sent with the fake
						// flag set to true.
						TriggerServerEvent("PD:Server:ShowId:Display",
											recipientPlayer.ServerId,
											new License(LicenseType.DRIVERS, _previousFakeCharacter, _previousFakeCharacterLicense, GetLicenseExtras(LicenseType.DRIVERS)).Stringify(),
											true);
					}
					else
					{
						Screen.ShowNotification("~r~You do not have a Drivers License. Create one with \"/dmv\", then resleect the character.", true);
					}
				}
				else
				{
					Screen.ShowNotification("~r~Unable to find your character. Please ensure it is a civilian character setup through the framework and DMV with a license.", true);
				}
			}
			else
			{
				Screen.ShowNotification("~r~No one found to show your license to.", true);
			}
		}

		[EventHandler("PD:Client:ShowId:DisplayBadge")]
		internal void OnShowBadge(int recipientHandle)
		{
			Player recipientPlayer;

			if (recipientHandle == 0)
			{
				recipientPlayer = Players.Where(p =>
				{
					if (p != null)
					{
						if (p.Character.Exists())
						{
							if (p != ClientPlayer)
							{
								if (p.Character.Position.DistanceToSquared2D(ClientPed.Position) <= 30f)
								{
									return !ClientCurrentVehicle.Exists() || p.Character.CurrentVehicle != ClientCurrentVehicle;
								}
							}
						}
					}
					return false;
				}).OrderBy((p) => p.Character.Position.DistanceTo(ClientPed.Position)).FirstOrDefault();
			}
			else
			{
				recipientPlayer = Players[recipientHandle];
			}

			if (recipientPlayer == null)
			{
				Screen.ShowNotification("~r~No one found to show your badge to.", true);
			}
			else if (_character == null)
			{
				Screen.ShowNotification("~r~Unable to find your character. Please ensure it is a first responder character setup through the framework.", true);
			}
			else if (_character.DepartmentId == 4 || _character.DepartmentId < 1 || _character.DepartmentId > 5)
			{
				Screen.ShowNotification("~r~You do not have a Badge.", true);
			}
			else if (_user == null)
			{
				Screen.ShowNotification("~r~Unable to find your portal account. This can only be fixed by reconnecting.", true);
			}
			else
			{
				// Built from the current character and user, with this client's own server id
				// going into the phone number field.
				Badge badge = new Badge(_character, _user, ClientPlayer.ServerId);

				Screen.ShowNotification($"~o~Badge: {badge.Rank} {badge.FirstName} {badge.LastName}");

				PassWallet();

				TriggerServerEvent("PD:Server:ShowId:DisplayBadge", recipientPlayer.ServerId, badge.Stringify(), false);
			}
		}

		[EventHandler("PD:Client:ShowId:DisplayId")]
		internal async void OnDisplayId(string licenseObj, bool isFake, int srcHandle)
		{
			License license = licenseObj.Parse<License>();

			// The headshot is taken from the sender's ped; one who has left since is drawn with this
			// client's own.
			string headShot = await GetHeadshot(Players[srcHandle]?.Character ?? ClientPed);

			// A full-screen backdrop is drawn first, then the card art, all placed on a 1280×720
			// layout.
			Draw.Sprite("dg_mShared", "finish_appeal", 0, 0, 1280, 720, 0, new Draw.Colour(0, 0, 0, 200));

			Draw.Sprite("dg_arrest_cop_n_cyb", "cnp_06_cyb_cop_01_n", 10, 60, 500, 330, 0, new Draw.Colour(0, 0, 0, 200));

			// The headshot's texture name serves as both its dictionary and its texture.
			Draw.Sprite(headShot, headShot, 85, 160, 135, 135, 0, new Draw.Colour(0, 0, 0, 200));

			Draw.Sprite("dg_mShared", "poliscolgate", 1150, 310, 128, 128, 30, new Draw.Colour(0, 0, 0, 200));

			Draw.Text("DRIVERS LICENSE", new Draw.Position(205, 115, 1), new Draw.Colour(0, 0, 0, 200), 1.2f);

			Draw.Text("#DL57U7851", new Draw.Position(460, 430, 1), new Draw.Colour(0, 0, 0, 200), 0.7f);

			// A card with an expiry date shows it, while one without prints "NON-DRIVER" in that
			// spot.
			Draw.Text(license.Expires != null ? $"EXP: {license.Expires?.ToShortDateString()}" : "NON-DRIVER", new Draw.Position(420, 145, 1), new Draw.Colour(0, 0, 0, 200), 0.6f);

			Draw.Text($"CLASS: {license.Class}", new Draw.Position(420, 160, 1), new Draw.Colour(0, 0, 0, 200), 0.6f);

			Draw.Text($"ISS: {license.Issued.ToShortDateString()}", new Draw.Position(420, 175, 1), new Draw.Colour(0, 0, 0, 200), 0.6f);

			Draw.Text($"E: {license.Endorsements}", new Draw.Position(420, 190, 1), new Draw.Colour(0, 0, 0, 200), 0.6f);

			Draw.Text($"DOB: {license.Dob.ToShortDateString()}", new Draw.Position(255, 300, 1), new Draw.Colour(0, 0, 0, 200), 0.6f);

			Draw.Text($"{license.FirstName} {license.LastName}", new Draw.Position(255, 270, 1), new Draw.Colour(0, 0, 0, 200), 0.6f);

			Draw.Text($"{license.Address}", new Draw.Position(255, 330, 1), new Draw.Colour(0, 0,0, 200), 0.6f);

			// Replay state is stored only after the headshot wait and the drawing, so /viewlastid
			// sees the previous card until then.
			_lastPlayer = srcHandle;

			_lastIdFake = isFake;

			_lastLicense = licenseObj;
		}

		[EventHandler("PD:Client:ShowId:ShowBadge")]
		internal async void OnDisplayBadge(int sourceId, string badgeObj)
		{
			Badge badge = badgeObj.Parse<Badge>();

			string headShot = await GetHeadshot(Players[sourceId]?.Character ?? ClientPed);

			// DepartmentId 1 to 5 picks a suffix; for example, 2 gives "cw3_lspd", the dictionary
			// used for both the plates and badge sprites.
			string department = $"cw3_{new[] { "pdm", "lspd", "ld", "uscg", "ems" }[badge.DepartmentId - 1]}";

			Draw.Sprite("dg_mShared", "finish_appeal", 0, 0, 1280, 720, 0, new Draw.Colour(0, 0, 0, 200));

			Draw.Sprite(department, "plates", 80, 60, 364, 280, 0, new Draw.Colour(0, 0, 0, 255));

			Draw.Sprite(department, "badges", 45, 152, 128, 128, 0, new Draw.Colour(0, 0, 0, 255));

			Draw.Sprite(headShot, headShot, 85, 175, 135, 135, 0, new Draw.Colour(0, 0, 0, 255));

			Draw.Text(badge.Rank.ToUpper(), new Draw.Position(240, 160, 2), new Draw.Colour(0, 0, 0, 200), 1.2f);

			Draw.Text(badge.FirstName, new Draw.Position(230, 200, 1), new Draw.Colour(0, 0, 0, 200), 0.7f);

			Draw.Text(badge.LastName, new Draw.Position(230, 230, 1), new Draw.Colour(0, 0, 0, 200), 0.7f);

			Draw.Text(badge.UnitNumber, new Draw.Position(320, 268, 1), new Draw.Colour(0, 0, 0, 200), 1.4f);

			Draw.Text(badge.PhoneNumber, new Draw.Position(320, 305, 2), new Draw.Colour(0, 0, 0, 200), 0.9f);
		}

		[EventHandler("PD:Framework:CharacterChanged")]
		internal void OnCharacterChanged(string character)
		{
			// The old cards are cleared before rebuilding, so a license type the character no
			// longer holds drops out.
			_character = character.Parse<Character>();
			_licenses.Clear();
			// Each license type the character holds gets a card with that license's own dates.
			if (_character.Licenses != null && _character.Licenses.Count > 0)
			{
				foreach (LicenseType type in Enum.GetValues(typeof(LicenseType)))
				{
					CharacterLicense held = _character.Licenses.FirstOrDefault(x => x.LicenseType == type.ToString());

					if (held != null)
					{
						_licenses.Add(type, new License(type, _character, held, GetLicenseExtras(type)));
					}
				}
			}
			// A badge is kept only for departments 1 to 3, built with whatever _user was loaded
			// before this event.
			_badge = _character.DepartmentId < 1 || _character.DepartmentId >= 4 ? null : new Badge(_character, _user, ClientPlayer.ServerId);
		}

		[EventHandler("PD:Client:Vehicles:onCharacterReload")]
		internal void OnCharacterLicenseChange(string character)
		{
			// A vehicle reload event rebuilds the character and cards exactly as a character
			// change does.
			OnCharacterChanged(character);
		}

		[EventHandler("PD:Framework:UserChanged")]
		internal void OnUserLoaded(string user)
		{
			_user = user.Parse<User>();
		}

		internal async void PassWallet()
		{
			// Off foot, no animation or prop is played; callers do not await this, so the card is
			// sent either way.
			if (ClientPed.IsOnFoot)
			{
				await ClientPed.Task.PlayAnimation(ID_ANIM_DICT, ID_ANIM_NAME, 2f, 2f, 2700, AnimationFlags.Loop | AnimationFlags.StayInEndFrame | AnimationFlags.UpperBodyOnly | AnimationFlags.AllowRotation, 0);

				Entity wallet = await World.CreateProp(WALLET_MODEL, ClientPed.Position, false, false);

				wallet.IsCollisionEnabled = false;

				// Attached to ped bone 28422 with collision disabled, so the prop follows the hand
				// through the animation.
				API.AttachEntityToEntity(wallet.Handle, ClientPed.Handle, API.GetPedBoneIndex(ClientPed.Handle, 28422), 0, 0, 0, 0, 0, 0, false, true, true, true, 0, true);

				// The prop is removed after 2 seconds, before the 2.7-second animation finishes.
				await Delay(2000);

				wallet.Delete();
			}
		}

		internal async Task<string> GetHeadshot(Ped ped)
		{
			// Polls up to 10 times at 200 ms, about 2 seconds in all; the texture name is returned
			// even if the headshot never became ready.
			int timeout = 10;

			int headShot = API.RegisterPedheadshot(ped.Handle);

			while (timeout > 0 && (!API.IsPedheadshotReady(headShot) || !API.IsPedheadshotValid(headShot)))
			{
				timeout--;

				await Delay(200);
			}

			string texture = API.GetPedheadshotTxdString(headShot);

			// The headshot is unregistered once the card that draws it has left the screen.
			ReleaseHeadshot(headShot);

			return texture;
		}

		internal async void ReleaseHeadshot(int headShot)
		{
			// Waits the card's display time plus one second; being async void, it lets GetHeadshot
			// return right away.
			await Delay(Draw.SHOW_MS + 1000);

			API.UnregisterPedheadshot(headShot);
		}

		internal LicenseExtras GetLicenseExtras(LicenseType licenseType)
		{
			LicenseExtras lic = new LicenseExtras();

			// Only CDL changes the class, to "A M1"; its endorsements stay "M1", and every other
			// type keeps class C.
			if (licenseType == LicenseType.CDL)
			{
				lic = new LicenseExtras()
				{
					Class = "A M1"
				};
			}

			return lic;
		}
		#endregion
	}
}
