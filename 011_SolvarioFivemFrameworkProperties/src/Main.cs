/*
 * Client-side handling of player properties: address and property lists are requested from the
 * server at construction, markers and map blips are drawn around addresses, and the player ped is
 * moved into and out of property interiors. Players are kept apart by two decorators on every ped:
 * an instance number, which is 0 outside and 1000 plus the ownership id inside, and a preview
 * flag. InstancingTick reads those decorators on the other players and conceals or reveals each
 * one. EnterProperty sets the decorators, teleports and tells the server; ExitProperty, or
 * ResetInstance when no interior scene is active, clears them again. Knock events from the server
 * drive a timed Y/N prompt for the owner.
 */
using CitizenFX.Core;
using CitizenFX.Core.Native;
using CitizenFX.Core.UI;
using MenuAPI;
using Solvario.Fivem.Common;
using Solvario.Fivem.Common.Client;
using Solvario.Fivem.Core.Models;
using Solvario.Fivem.Framework.Properties.Client.Menus;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

namespace Solvario.Fivem.Framework.Properties.Client
{
	/// <summary>
	/// The instance passes itself to PropertiesMenu.CreateMainMenu, and its state is kept in
	/// internal fields.
	/// </summary>
	public class Main: ClientCommonScript
	{
		/// <summary>
		/// Model hash the decorators were last written for. A model change makes InstancingTick
		/// write the decorators again.
		/// </summary>
		internal int _instancedModelHash;
		internal bool _isNearProperty;
		internal bool _isNearExit;
		internal bool _isLoadedIntoProperty;
		internal bool _hasLoaded;
		internal bool _isUsingTelescope;
		internal bool _blipsCreated;
		internal bool _showingExitMarker;
		internal bool _showingPropertyMarker;
		/// <summary>
		/// Cleared when the server reports the result of an entry request.
		/// </summary>
		internal bool _hasActiveKnockRequest;
		internal bool _isPreviewingProperty;
		/// <summary>
		/// Position and heading saved by PreviewProperty before the teleport. ExitProperty restores
		/// them when leaving a preview.
		/// </summary>
		internal float _previewReturnHeading;
		internal Vector3 _previewReturnPosition;
		internal User _currentUser;
		internal Character _currentCharacter;
		internal CharacterProperty _currentCharacterProperty;
		internal Menu _currentMenu;
		internal Prop _currentTelescope;
		internal Camera _currentCamera;
		internal PropertyAddress _nearestAddress;
		/// <summary>
		/// Decorator names, registered in the constructor as a bool (type 2) and an int (type 3).
		/// </summary>
		internal readonly string PREVIEW_MODE_DECOR = "previewmode";
		internal readonly string CURRENT_INSTANCE_DECOR = "currentinstance";
		/// <summary>
		/// Server ids of players whose invite was accepted. InstancingTick shows them even when
		/// they are in another instance. Entering, exiting and ResetInstance clear the list.
		/// </summary>
		internal List<int> _invitedPlayers = new List<int>();
		internal List<CharacterProperty> _characterProperties = new List<CharacterProperty>();
		internal ICollection<Property> _properties = new List<Property>();
		internal ICollection<PropertyAddress> _addresses = new List<PropertyAddress>();
		/// <summary>
		/// Blips keyed by AddressId, so UpdateBlips can restyle each blip by its address.
		/// </summary>
		internal Dictionary<int, Blip> _propertyBlips = new Dictionary<int, Blip>();

		/// <summary>
		/// Data requests are asynchronous, so the lists stay empty until the server callbacks fire.
		/// The decorators are registered before any tick reads or writes them.
		/// </summary>
		public Main()
		{
			LoadPropertyData();
			API.DecorRegister(CURRENT_INSTANCE_DECOR, 3);
			API.DecorRegister(PREVIEW_MODE_DECOR, 2);
		}

		/// <summary>
		/// Runs every frame so the help text stays on screen during a preview.
		/// </summary>
		[Tick]
		internal async Task PreviewTick()
		{
			if (_isPreviewingProperty)
			{
				Screen.DisplayHelpTextThisFrame("~y~PROPERTY PREVIEW~s~ - Viewing property");
			}

			await Delay(0);
		}

		[Tick]
		internal async Task DrawItemsTick()
		{
			// Polls once a second until the address callback has filled the list.
			if (_addresses == null || !_addresses.Any())
			{
				await Delay(1000);
				return;
			}

			// Blips are created once here. Later ownership changes go through UpdateBlips from
			// LoadCharacterProperties.
			if (!_blipsCreated && _addresses.Any() && _characterProperties != null)
			{
				CreateBlips();
				_blipsCreated = true;
			}

			var pedPos = ClientPed.Position;
			bool drewMarker = false;

			foreach (var address in _addresses.Where(a => a.Coordinate != null))
			{
				var addrPos = new Vector3(address.Coordinate.X, address.Coordinate.Y, address.Coordinate.Z);
				float distance = Vector3.Distance(pedPos, addrPos);
				// Markers and prompts only for addresses within 50 units.
				if (distance > 50f) continue;

				bool isOwned = _characterProperties?.Any(p => p.Property.AddressId == address.AddressId) ?? false;
				// Owned addresses get a green marker (0,255,0). Others get a blue one (0,100,255).
				// Both use alpha 150.
				int red = isOwned ? 0 : 0;
				int green = isOwned ? 255 : 100;
				int blue = isOwned ? 0 : 255;

				World.DrawMarker(MarkerType.VerticalCylinder, addrPos, Vector3.Zero, Vector3.Zero, new Vector3(1f, 1f, 1f), Color.FromArgb(150, red, green, blue));
				drewMarker = true;

				// The prompt shows within 2 units. The press only opens a menu once
				// CheckLocationTick has set _nearestAddress, which uses a 1.5 unit radius.
				if (distance <= 2f)
				{
					Screen.DisplayHelpTextThisFrame("Press ~INPUT_CONTEXT~ to interact with this property");
					if (Controls.IsControlJustPressed(Control.Context, 0))
					{
						OpenPropertyMenu();
					}
				}
			}

			// The exit marker sits at the property's own coordinate, the spot where EnterProperty
			// placed the ped.
			if (_isLoadedIntoProperty && _currentCharacterProperty?.Property?.Coordinate != null)
			{
				var exitPos = new Vector3(_currentCharacterProperty.Property.Coordinate.X, _currentCharacterProperty.Property.Coordinate.Y, _currentCharacterProperty.Property.Coordinate.Z);
				float exitDistance = Vector3.Distance(pedPos, exitPos);
				if (exitDistance <= 50f)
				{
					World.DrawMarker(MarkerType.VerticalCylinder, exitPos, Vector3.Zero, Vector3.Zero, new Vector3(1f, 1f, 1f), Color.FromArgb(150, 255, 0, 0));
					if (exitDistance <= 2f)
					{
						Screen.DisplayHelpTextThisFrame("Press ~INPUT_CONTEXT~ to exit the property");
						if (Controls.IsControlJustPressed(Control.Context, 0))
						{
							ExitProperty();
						}
					}
				}
			}
		}

		/// <summary>
		/// Once a second, keeps this ped's decorators current and sets other players' concealment
		/// from them.
		/// </summary>
		[Tick]
		internal async Task InstancingTick()
		{
			if (ClientPed == null || !ClientPed.Exists())
			{
				await Delay(1000);
				return;
			}

			if (_currentCharacterProperty != null)
			{
				// Writes the decorators again if the model changed or the instance decorator reads
				// 0. During a preview the instance stays 0, so only the preview flag is set, once
				// a second.
				if (ClientPed.Model.Hash != _instancedModelHash || API.DecorGetInt(ClientPed.Handle, CURRENT_INSTANCE_DECOR) == 0)
				{
					if (!_isPreviewingProperty)
					{
						// For example, CharacterPropertyId 25 gives instance 1025.
						API.DecorSetInt(ClientPed.Handle, CURRENT_INSTANCE_DECOR, GetPropertyInstanceNumber(_currentCharacterProperty.CharacterPropertyId));
					}
					API.DecorSetBool(ClientPed.Handle, PREVIEW_MODE_DECOR, _isPreviewingProperty);
					_instancedModelHash = ClientPed.Model.Hash;
				}
			}

			int myInstance = API.DecorGetInt(ClientPed.Handle, CURRENT_INSTANCE_DECOR);
			bool myPreview = API.DecorGetBool(ClientPed.Handle, PREVIEW_MODE_DECOR);

			foreach (var player in Players.ToArray())
			{
				try
				{
					if (player == null || player.ServerId == ClientPlayer.ServerId || player.Character == null) continue;

					int theirInstance = API.DecorGetInt(player.Character.Handle, CURRENT_INSTANCE_DECOR);
					bool theirPreview = API.DecorGetBool(player.Character.Handle, PREVIEW_MODE_DECOR);
					bool visible = false;

					if (myInstance == 0 && theirInstance == 0)
					{
						visible = true;
					}
					else if (myPreview)
					{
						if (theirPreview) visible = true;
						else if (theirInstance != 0) visible = false;
						else if (theirInstance == 0) visible = true;
					}
					else if (myInstance != 0)
					{
						if (theirPreview) visible = false;
						else if (myInstance == theirInstance || _invitedPlayers.Contains(player.ServerId)) visible = true;
					}

					// Natives are called only when the concealment state has to change.
					if (!visible && !API.NetworkIsPlayerConcealed(player.Handle))
					{
						API.NetworkConcealPlayer(player.Handle, true, true);
						continue;
					}

					if (visible && API.NetworkIsPlayerConcealed(player.Handle))
					{
						API.NetworkConcealPlayer(player.Handle, false, false);
					}
				}
				catch
				{
				}
			}

			await Delay(1000);
		}

		/// <summary>
		/// Every 500 ms, works out proximity flags and drops the instance if the ped has left the
		/// interior.
		/// </summary>
		[Tick]
		internal async Task CheckLocationTick()
		{
			try
			{
				if (ClientPed == null || !ClientPed.Exists() || _addresses == null || !_addresses.Any())
				{
					await Delay(1000);
					return;
				}

				var pedPos = ClientPed.Position;
				// Closest address within 1.5 units, or null.
				_nearestAddress = _addresses
					.Where(a => a.Coordinate != null)
					.Where(a => Vector3.Distance(pedPos, new Vector3(a.Coordinate.X, a.Coordinate.Y, a.Coordinate.Z)) <= 1.5f)
					.OrderBy(a => Vector3.Distance(pedPos, new Vector3(a.Coordinate.X, a.Coordinate.Y, a.Coordinate.Z)))
					.FirstOrDefault();

				_isNearProperty = _nearestAddress != null;
				_isNearExit = _currentCharacterProperty?.Property?.Coordinate != null
					&& Vector3.Distance(pedPos, new Vector3(_currentCharacterProperty.Property.Coordinate.X, _currentCharacterProperty.Property.Coordinate.Y, _currentCharacterProperty.Property.Coordinate.Z)) <= 1.5f;

				// Loaded into a property but no interior scene is active means the ped got out
				// some other way. This skips the reset when the vMenu export reports noclip as
				// active.
				if (!API.IsInteriorScene() && _isLoadedIntoProperty && !(Exports["vMenu"]?.IsNoclipActive() ?? false))
				{
					ResetInstance();
				}
			}
			catch (Exception ex)
			{
				Debug.WriteLine(ex.Message);
				Debug.WriteLine(ex.StackTrace);
			}

			await Delay(500);
		}

		[EventHandler("PD:Framework:UserChanged")]
		internal void OnUserChanged(string json)
		{
			_currentUser = Json.Parse<User>(json);
		}

		[EventHandler("PD:Framework:CharacterChanged")]
		internal void OnCharacterChanged(string json)
		{
			_currentCharacter = Json.Parse<Character>(json);
			// A character switch reloads owned properties and, through UpdateBlips, blip styles.
			LoadCharacterProperties();
		}

		[EventHandler("PD:Client:Properties:EnterProperty")]
		internal void OnEnterProperty(string ownershipJson)
		{
			CharacterProperty charProp = Json.Parse<CharacterProperty>(ownershipJson);
			if (charProp == null) return;

			EnterProperty(charProp, false);
		}

		[EventHandler("PD:Client:Properties:InviteAccepted")]
		internal void OnInvitedAccepted(int plyrServerId)
		{
			// Adds each server id only once.
			if (!_invitedPlayers.Contains(plyrServerId)) _invitedPlayers.Add(plyrServerId);
		}

		[EventHandler("PD:Client:Properties:EntryRequestResult")]
		internal void OnEntryRequestResult(bool success, string message)
		{
			// Ends the pending knock and shows the result in green or red.
			_hasActiveKnockRequest = false;
			Screen.ShowNotification(success ? $"~g~{message}~s~" : $"~r~{message}~s~");
		}

		[EventHandler("PD:Client:Properties:KnockResponseError")]
		internal void OnKnockResponseError(string message)
		{
			Screen.ShowNotification($"~y~{message} ~r~(Error visiting)");
		}

		[EventHandler("PD:Client:Properties:KnockResponse")]
		internal void OnKnockResponse(bool accepted, string ownerName)
		{
			Screen.ShowNotification(accepted ? $"~g~{ownerName} granted you access to their home!~s~" : $"~r~{ownerName} denied you access to their home~s~");
		}

		[EventHandler("PD:Client:Properties:VisitorEntered")]
		internal void OnVisitorEntered(string visitorName)
		{
			Screen.ShowNotification($"~g~{visitorName} has entered your property~s~");
		}

		/// <summary>
		/// Owner side of a knock. The prompt waits up to 15000 ms.
		/// </summary>
		[EventHandler("PD:Client:Properties:KnockReceived")]
		internal async void OnKnockReceived(int visitorServerId, string visitorName)
		{
			Audio.PlaySoundFrontend("DOOR_BUZZ", "MP_PLAYER_APARTMENT");
			Screen.ShowNotification($"~y~{visitorName}~s~ is at your door!");

			bool? result = await ShowKnockPrompt(visitorName, 15000);
			// A timeout (null) counts as a denial, as does an N press.
			if (result == true)
			{
				TriggerServerEvent("PD:Server:Properties:RespondToKnock", visitorServerId, true);
				// Only reached when result is true, so the grant message shows.
				Screen.ShowNotification(result.Value ? $"~g~You granted {visitorName} access to your property~s~" : $"~r~You denied access for {visitorName}~s~");
			}
			else
			{
				TriggerServerEvent("PD:Server:Properties:RespondToKnock", visitorServerId, false);
				Screen.ShowNotification($"~o~knock from {visitorName} denied~s~");
			}
		}

		/// <summary>
		/// Builds and opens the menu for the address the ped stands at, with the properties there
		/// and the ones the character owns there.
		/// </summary>
		internal void OpenPropertyMenu()
		{
			if (_currentCharacter == null || _nearestAddress == null || !_addresses.Any()) return;

			var pedPos = ClientPed.Position;
			// Re-picks the nearest address with a 2 unit radius, so the choice matches the current
			// position rather than the last 500 ms check.
			_nearestAddress = _addresses
				.Where(a => a.Coordinate != null)
				.Select(a => new { Address = a, Distance = Vector3.Distance(pedPos, new Vector3(a.Coordinate.X, a.Coordinate.Y, a.Coordinate.Z)) })
				.Where(a => a.Distance <= 2f)
				.OrderBy(a => a.Distance)
				.FirstOrDefault()?.Address;

			if (_nearestAddress == null) return;

			var propertiesAtAddress = _properties.Where(p => p.AddressId == _nearestAddress.AddressId).ToList();
			var ownedAtAddress = _characterProperties.Where(p => p.Property.AddressId == _nearestAddress.AddressId).ToList();

			_currentMenu = PropertiesMenu.CreateMainMenu(_characterProperties, ownedAtAddress, propertiesAtAddress, _nearestAddress, _currentCharacter, this);
			if (_currentMenu != null)
			{
				_currentMenu.OpenMenu();
				// Static flag on PropertiesMenu marking a menu as open.
				PropertiesMenu._isAnyMenuOpen = true;
			}
		}

		/// <summary>
		/// Deletes any existing blips first, so calling it again does not leave duplicates.
		/// </summary>
		internal void CreateBlips()
		{
			foreach (var blip in _propertyBlips.Values)
			{
				if (blip != null && blip.Exists()) blip.Delete();
			}
			_propertyBlips.Clear();

			if (_addresses == null || !_addresses.Any()) return;

			foreach (var address in _addresses.Where(a => a.Coordinate != null))
			{
				bool isOwned = _characterProperties?.Any(p => p.Property.AddressId == address.AddressId) ?? false;
				var position = new Vector3(address.Coordinate.X, address.Coordinate.Y, address.Coordinate.Z);

				Blip blip = World.CreateBlip(position);
				// Unowned addresses use a sprite cast from a raw id.
				blip.Sprite = isOwned ? BlipSprite.Safehouse : (BlipSprite)350;
				blip.Color = isOwned ? BlipColor.Blue : BlipColor.White;
				blip.Name = isOwned ? "Owned Property" : "Property";
				blip.IsShortRange = true;
				blip.Scale = 0.8f;
				_propertyBlips[address.AddressId] = blip;
			}
		}

		/// <summary>
		/// Restyles existing blips only. Addresses without a blip are not added unless the
		/// dictionary is empty, and then CreateBlips rebuilds all of them.
		/// </summary>
		internal void UpdateBlips()
		{
			if (_propertyBlips == null || !_propertyBlips.Any())
			{
				CreateBlips();
				return;
			}

			foreach (var entry in _propertyBlips)
			{
				int addressId = entry.Key;
				Blip blip = entry.Value;
				if (blip == null || !blip.Exists()) continue;

				bool isOwned = _characterProperties?.Any(p => p.Property.AddressId == addressId) ?? false;
				blip.Sprite = isOwned ? BlipSprite.Safehouse : (BlipSprite)350;
				blip.Color = isOwned ? BlipColor.Blue : BlipColor.White;
				blip.Name = isOwned ? "Owned Property" : "Property";
			}
		}

		/// <summary>
		/// For non-negative ids the result is at least 1000, so it never equals 0, the value
		/// meaning outside any instance.
		/// </summary>
		internal int GetPropertyInstanceNumber(int characterPropertyId)
		{
			return 1000 + characterPropertyId;
		}

		/// <summary>
		/// Parse errors are swallowed, so the previous list and blips stay in place. An empty reply
		/// also leaves them unchanged.
		/// </summary>
		internal void LoadCharacterProperties()
		{
			if (_currentCharacter == null) return;

			Delegate onProperties = new Action<string>(propertiesJson =>
			{
				try
				{
					if (!string.IsNullOrEmpty(propertiesJson))
					{
						_characterProperties = Json.Parse<List<CharacterProperty>>(propertiesJson);
						UpdateBlips();
					}
				}
				catch
				{
				}
			});
			TriggerServerCallback("PD:Server:Framework:Properties:GetCharacterProperties", onProperties, _currentCharacter.CharacterId);
		}

		/// <summary>
		/// Two independent requests. Either list may arrive first, and each replaces its collection
		/// only on a non-empty reply that parses.
		/// </summary>
		internal void LoadPropertyData()
		{
			Delegate onAddresses = new Action<string>(addressesJson =>
			{
				try
				{
					if (!string.IsNullOrEmpty(addressesJson))
					{
						_addresses = Json.Parse<ICollection<PropertyAddress>>(addressesJson);
					}
				}
				catch
				{
				}
			});
			TriggerServerCallback("PD:Server:Framework:Properties:GetAddresses", onAddresses);

			Delegate onProperties = new Action<string>(propertiesJson =>
			{
				try
				{
					if (!string.IsNullOrEmpty(propertiesJson))
					{
						_properties = Json.Parse<ICollection<Property>>(propertiesJson);
					}
				}
				catch
				{
				}
			});
			TriggerServerCallback("PD:Server:Framework:Properties:GetProperties", onProperties);
		}

		/// <summary>
		/// Same cleanup as ExitProperty but with no fade or teleport. The server exit event is sent
		/// only when the property has an IPL. Errors are logged.
		/// </summary>
		internal void ResetInstance()
		{
			try
			{
				API.DecorSetInt(ClientPed.Handle, CURRENT_INSTANCE_DECOR, 0);
				API.DecorSetBool(ClientPed.Handle, PREVIEW_MODE_DECOR, false);

				// If the property has no IPL, nothing is unloaded and the server is not notified
				// here.
				if (_currentCharacterProperty?.Property.PropertyHasIPL ?? false)
				{
					var position = new Vector3(_currentCharacterProperty.Property.Coordinate.X, _currentCharacterProperty.Property.Coordinate.Y, _currentCharacterProperty.Property.Coordinate.Z);
					API.RemoveIpl(_currentCharacterProperty.Property.PropertyIPL);
					API.DisableInterior(API.GetInteriorAtCoords(position.X, position.Y, position.Z), true);
					TriggerServerEvent("PD:Server:Properties:ExitProperty");
				}

				_invitedPlayers.Clear();
				_currentCharacterProperty = null;
				_isLoadedIntoProperty = false;
				_isPreviewingProperty = false;
			}
			catch (Exception ex)
			{
				Debug.WriteLine(ex.Message);
				Debug.WriteLine(ex.StackTrace);
			}
		}

		/// <summary>
		/// Saves the return spot and enters with a dummy ownership id of -1 and preview mode on.
		/// </summary>
		internal void PreviewProperty(Property property)
		{
			if (property.Coordinate == null)
			{
				Screen.ShowNotification("~r~No one came to your assistance to show you the property. (error)~s~");
				return;
			}

			_previewReturnPosition = ClientPed.Position;
			_previewReturnHeading = ClientPed.Heading;
			_isPreviewingProperty = true;

			var previewProperty = new CharacterProperty { Property = property, CharacterPropertyId = -1 };
			EnterProperty(previewProperty, true);
		}

		/// <summary>
		/// Fades out, loads the interior, sets the decorators, teleports and fades back in. It is
		/// async void, so callers do not wait for it.
		/// </summary>
		internal async void EnterProperty(CharacterProperty charProperty, bool isPreview = false)
		{
			// Wait for a full fade-out so the teleport and interior load happen off-screen. If the
			// coordinate is null after this, the method fades back in and returns.
			API.DoScreenFadeOut(500);
			while (!API.IsScreenFadedOut())
			{
				await Delay(0);
			}

			Property property = charProperty.Property;
			if (property.Coordinate == null)
			{
				Screen.Fading.FadeIn(500);
				return;
			}

			var position = new Vector3(property.Coordinate.X, property.Coordinate.Y, property.Coordinate.Z);

			// The IPL is requested, and the interior at the target coordinate is loaded only if
			// one is found (non-zero).
			if (property.PropertyHasIPL && !string.IsNullOrEmpty(property.PropertyIPL))
			{
				API.RequestIpl(property.PropertyIPL);
				int interior = API.GetInteriorAtCoords(position.X, position.Y, position.Z);
				if (interior != 0) API.LoadInterior(interior);
			}

			if (!isPreview)
			{
				// A real entry gets the property's instance number with the preview flag off.
				int instance = GetPropertyInstanceNumber(charProperty.CharacterPropertyId);
				API.DecorSetInt(ClientPed.Handle, CURRENT_INSTANCE_DECOR, instance);
				API.DecorSetBool(ClientPed.Handle, PREVIEW_MODE_DECOR, false);
			}
			else
			{
				// A preview stays in instance 0 with the flag set, so InstancingTick hides players
				// in instances and shows other previewers.
				API.DecorSetInt(ClientPed.Handle, CURRENT_INSTANCE_DECOR, 0);
				API.DecorSetBool(ClientPed.Handle, PREVIEW_MODE_DECOR, true);
			}

			ClientPed.Position = position;
			ClientPed.Heading = property.Coordinate.Heading;
			_currentCharacterProperty = charProperty;
			_isLoadedIntoProperty = true;

			// Only real entries are reported to the server, and they reset the invite list.
			if (!isPreview)
			{
				_invitedPlayers.Clear();
				TriggerServerEvent("PD:Server:Properties:EnterProperty", Json.Stringify(charProperty));
			}
			else
			{
				Screen.ShowNotification($"~y~Previewing {property.PropertyName}~s~");
			}

			Screen.Fading.FadeIn(500);
		}

		/// <summary>
		/// Reverses EnterProperty behind a fade. Any exception ends with a notification instead of
		/// the normal fade-in.
		/// </summary>
		internal async void ExitProperty()
		{
			try
			{
				API.DoScreenFadeOut(500);
				while (!API.IsScreenFadedOut())
				{
					await Delay(0);
				}

				API.DecorSetInt(ClientPed.Handle, CURRENT_INSTANCE_DECOR, 0);
				API.DecorSetBool(ClientPed.Handle, PREVIEW_MODE_DECOR, false);

				// Unloads the IPL and disables the interior found at the property coordinate.
				if (_currentCharacterProperty?.Property.PropertyHasIPL ?? false)
				{
					string ipl = _currentCharacterProperty.Property.PropertyIPL;
					var position = new Vector3(_currentCharacterProperty.Property.Coordinate.X, _currentCharacterProperty.Property.Coordinate.Y, _currentCharacterProperty.Property.Coordinate.Z);
					if (!string.IsNullOrEmpty(ipl)) API.RemoveIpl(ipl);

					int interior = API.GetInteriorAtCoords(position.X, position.Y, position.Z);
					if (interior != 0) API.DisableInterior(interior, true);
				}

				// A preview goes back to the saved spot. A real visit exits at its address
				// coordinate and tells the server.
				if (_isPreviewingProperty)
				{
					ClientPed.Position = _previewReturnPosition;
					ClientPed.Heading = _previewReturnHeading;
				}
				else
				{
					// Looks up the address by the property's AddressId.
					var exitAddress = _addresses?.FirstOrDefault(a => a.AddressId == _currentCharacterProperty.Property.AddressId && a.Coordinate != null);
					if (exitAddress?.Coordinate != null)
					{
						var exitPos = new Vector3(exitAddress.Coordinate.X, exitAddress.Coordinate.Y, exitAddress.Coordinate.Z);
						ClientPed.Position = exitPos;
						ClientPed.Heading = exitAddress.Coordinate.Heading;
					}
					else
					{
						Screen.ShowNotification("~r~Could not find exit position, contact a dev~s~");
					}

					TriggerServerEvent("PD:Server:Properties:ExitProperty");
					_invitedPlayers.Clear();
				}

				// State is cleared after the teleport, so DrawItemsTick and CheckLocationTick stop
				// treating the ped as inside.
				_currentCharacterProperty = null;
				_isLoadedIntoProperty = false;
				_isPreviewingProperty = false;
				Screen.Fading.FadeIn(500);
			}
			catch
			{
				Screen.ShowNotification("~r~Couldnt exit property.. Contact a dev~s~");
			}
		}

		/// <summary>
		/// Polls every frame until Y gives true, N gives false, or timeoutMs of game time passes,
		/// which leaves null.
		/// </summary>
		internal async Task<bool?> ShowKnockPrompt(string visitorName, int timeoutMs)
		{
			bool? res = null;
			long startTime = Game.GameTime;

			while (Game.GameTime - startTime < timeoutMs)
			{
				Screen.DisplayHelpTextThisFrame($"~y~{visitorName}~s~ is at the door! Press ~g~Y~s~ to accept, or ~r~N~s~ to deny.");

				if (Controls.IsKeyJustPressed(Controls.Keys.Y, 0))
				{
					res = true;
					break;
				}

				if (Controls.IsKeyJustPressed(Controls.Keys.N, 0))
				{
					res = false;
					break;
				}

				await Delay(0);
			}

			return res;
		}
	}
}
