/*
 * Builds the property menu for one address. The local Add helper makes each item and stores its
 * action in a dictionary keyed by that item; selecting an item closes the menu and runs the
 * action. Buy and sell go to the server as callbacks, and each answer shows a notice and reloads
 * the character's properties. Knock items are appended later, once the owners at the address come
 * back from the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CitizenFX.Core;
using CitizenFX.Core.UI;
using MenuAPI;
using Solvario.Fivem.Common;
using Solvario.Fivem.Core.Models;

namespace Solvario.Fivem.Framework.Properties.Client.Menus
{
    /// <summary>
    /// The menu at a property address: enter the character's own properties, preview, buy or sell the address's
    /// properties, and knock at the door of the other owners there.
    /// </summary>
    public static class PropertiesMenu
    {
        internal static bool _isAnyMenuOpen;

        public static Menu CreateMainMenu(List<CharacterProperty> characterProperties, List<CharacterProperty> ownedAtAddress, List<Property> propertiesAtAddress, PropertyAddress address, Character character, Main main)
        {
            var menu = new Menu("Property", $"Address {address.AddressId}");
            // OnItemSelect hands back only the item, so this map is how a selection finds its
            // action.
            var actions = new Dictionary<MenuItem, Action>();

            void Add(string text, string description, Action action)
            {
                var item = new MenuItem(text, description);
                actions[item] = action;
                menu.AddMenuItem(item);
            }

            foreach (var owned in ownedAtAddress)
            {
                Add($"Enter {owned.Property.PropertyName}", "Go inside your property", () => main.EnterProperty(owned));
            }

            foreach (var property in propertiesAtAddress)
            {
                Add($"Preview {property.PropertyName}", "Have a look inside", () => main.PreviewProperty(property));
            }

            // Lists only the properties the character does not own here: with properties 3 and 4
            // at the address and 4 owned, only Buy for 3 is added.
            foreach (var property in propertiesAtAddress.Where(p => ownedAtAddress.All(o => o.Property.PropertyId != p.PropertyId)))
            {
                // A null answer means the server call failed, since Answer replies null on any
                // exception.
                Add($"Buy {property.PropertyName}", "Become its owner", () => main.TriggerServerCallback("PD:Server:Framework:Properties:BuyProperty",
                    new Action<string>(json => Done(json != null, $"You bought {property.PropertyName}", main)),
                    Json.Stringify(new { characterId = character.CharacterId, propertyId = property.PropertyId })));
            }

            foreach (var owned in ownedAtAddress)
            {
                Add($"Sell {owned.Property.PropertyName}", "Give up this property", () => main.TriggerServerCallback("PD:Server:Framework:Properties:SellProperty",
                    new Action<string>(result => Done(result != null, $"You sold {owned.Property.PropertyName}", main)),
                    owned.CharacterPropertyId));
            }

            // This answer arrives after the menu has been returned, so knock items are appended to
            // a menu that is already built. The character's own ownerships are skipped, and a null
            // parse counts as no owners.
            main.TriggerServerCallback("PD:Server:Framework:Properties:GetOwnershipsByAddress", new Action<string>(json =>
            {
                foreach (var owner in Json.Parse<List<CharacterProperty>>(json) ?? new List<CharacterProperty>())
                {
                    if (owner.CharacterId == character.CharacterId) continue;
                    Add($"Knock at {owner.Property.PropertyName} ({owner.Character?.FirstName} {owner.Character?.LastName})", "Ask the owner to let you in", () => Knock(owner, main));
                }
            }), address.AddressId);

            menu.OnItemSelect += (m, item, index) =>
            {
                // The menu closes before the action runs, and its close handler clears
                // _isAnyMenuOpen.
                m.CloseMenu();
                actions[item]();
            };
            menu.OnMenuClose += m => _isAnyMenuOpen = false;
            MenuController.AddMenu(menu);
            return menu;
        }

        private static void Done(bool success, string message, Main main)
        {
            // Any failure gets the same generic message, and the properties are reloaded either
            // way.
            Screen.ShowNotification(success ? $"~g~{message}~s~" : "~r~That did not work, try again later~s~");
            main.LoadCharacterProperties();
        }

        private static void Knock(CharacterProperty owner, Main main)
        {
            // Only one knock at a time: while the flag is set, a second knock just shows a notice.
            if (main._hasActiveKnockRequest)
            {
                Screen.ShowNotification("~y~You already knocked, wait for an answer~s~");
                return;
            }

            main._hasActiveKnockRequest = true;
            BaseScript.TriggerServerEvent("PD:Server:Properties:RequestEntry", owner.CharacterId);
        }
    }
}
