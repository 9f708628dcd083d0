/*
 * Listens for callback events from clients and other server scripts, calls the CAD service, and
 * answers each with the guid it came with. Most handlers go through Answer, which turns any
 * exception, from bad arguments or a failed request, into a null answer. Results are serialized
 * with Json.Stringify before they are sent. The AOP handler answers server scripts through
 * ReturnServerCallback, and the delete handler sends no answer at all.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CitizenFX.Core;
using Solvario.Fivem.Common;
using Solvario.Fivem.Common.Server;
using Solvario.Fivem.Core.Framework.Server.Api;

namespace Solvario.Fivem.Core.Framework.Server
{
    /// <summary>
    /// The framework's server script: answers the other scripts' callbacks through the CAD service.
    /// </summary>
    public class Main : ServerCommonScript
    {
        [EventHandler("PD:Server:CB:GetCurrentAop")]
        internal async void OnGetCurrentAop(string guid, List<object> args)
        {
            try
            {
                // The raw body is sent back unparsed. On failure only the log line is written and
                // no answer goes out, so the waiting callback stays in its registry.
                ReturnServerCallback(guid, await ApiClient.PerformAsync("aop", HttpMethod.GET));
            }
            catch (Exception e)
            {
                Debug.WriteLine($"FRAMEWORK: could not get the AOP: {e.Message}");
            }
        }

        [EventHandler("PD:Server:Framework:GetUserFromId")]
        internal async void OnGetUserFromId([FromSource] Player player, string guid, List<object> args)
        {
            // The identifiers are looked up without their prefix; a player with no Steam or
            // Discord identifier passes "" for it.
            await Answer(player, guid, async () => Json.Stringify(await UserService.GetUserFromIdentifiers(GetSteamId(player, false), GetDiscordId(player, false))));
        }

        [EventHandler("PD:Client:Framework:CreateCharacter")]
        internal async void OnCreateCharacter([FromSource] Player player, string guid, List<object> args)
        {
            // args[0] is the character JSON, passed to the CAD unchanged. A missing argument
            // throws inside the lambda, so Answer replies null.
            await Answer(player, guid, async () => Json.Stringify(await CharacterService.CreateCharacterAsync(args[0].ToString())));
        }

        [EventHandler("PD:Client:Framework:UpdateCharacter")]
        internal async void OnUpdateCharacter([FromSource] Player player, string guid, List<object> args)
        {
            // args[0] is the character id and args[1] the JSON. If Convert.ToInt32 throws on a bad
            // id, Answer catches that too and replies null.
            await Answer(player, guid, async () => Json.Stringify(await CharacterService.UpdateCharacterAsync(Convert.ToInt32(args[0]), args[1].ToString())));
        }

        /// <summary>
        /// A plain event without a guid: the client gets no reply on success or failure, and a
        /// failure is only logged.
        /// </summary>
        [EventHandler("PD:Client:Framework:DeleteCharacter")]
        internal async void OnDeleteCharacter([FromSource] Player player, int characterId)
        {
            try
            {
                await CharacterService.DeleteCharacterAsync(characterId);
            }
            catch (Exception e)
            {
                Debug.WriteLine($"FRAMEWORK: could not delete character {characterId}: {e.Message}");
            }
        }

        [EventHandler("PD:Client:Framework:GetOwnershipById")]
        internal async void OnGetOwnershipById([FromSource] Player player, string guid, List<object> args)
        {
            await Answer(player, guid, async () => Json.Stringify(await PropertyService.GetPropertyOwnershipById(Convert.ToInt32(args[0]))));
        }

        /// <summary>
        /// Makes the same service call as GetCharacterProperties below, under a second event name.
        /// </summary>
        [EventHandler("PD:Client:Framework:GetOwnershipsForCharacter")]
        internal async void OnGetOwnershipsForCharacter([FromSource] Player player, string guid, List<object> args)
        {
            await Answer(player, guid, async () => Json.Stringify(await PropertyService.GetCharacterProperties(Convert.ToInt32(args[0]))));
        }

        [EventHandler("PD:Server:Framework:Properties:GetAddresses")]
        internal async void OnGetAddresses([FromSource] Player player, string guid, List<object> args)
        {
            // No arguments are read, so args may be empty.
            await Answer(player, guid, async () => Json.Stringify(await PropertyService.GetPropertyAddresses()));
        }

        [EventHandler("PD:Server:Framework:Properties:GetProperties")]
        internal async void OnGetProperties([FromSource] Player player, string guid, List<object> args)
        {
            await Answer(player, guid, async () => Json.Stringify(await PropertyService.GetProperties()));
        }

        [EventHandler("PD:Server:Framework:Properties:GetCharacterProperties")]
        internal async void OnGetCharacterProperties([FromSource] Player player, string guid, List<object> args)
        {
            await Answer(player, guid, async () => Json.Stringify(await PropertyService.GetCharacterProperties(Convert.ToInt32(args[0]))));
        }

        [EventHandler("PD:Server:Framework:Properties:GetOwnershipsByAddress")]
        internal async void OnGetOwnershipsByAddress([FromSource] Player player, string guid, List<object> args)
        {
            await Answer(player, guid, async () => Json.Stringify(await PropertyService.GetOwnershipsByAddress(Convert.ToInt32(args[0]))));
        }

        [EventHandler("PD:Server:Framework:Properties:BuyProperty")]
        internal async void OnBuyProperty([FromSource] Player player, string guid, List<object> args)
        {
            await Answer(player, guid, async () => Json.Stringify(await PropertyService.CreatePropertyOwnership(args[0].ToString())));
        }

        [EventHandler("PD:Server:Framework:Properties:SellProperty")]
        internal async void OnSellProperty([FromSource] Player player, string guid, List<object> args)
        {
            await Answer(player, guid, async () =>
            {
                await PropertyService.DeletePropertyOwnership(Convert.ToInt32(args[0]));
                // Returning true gives the client a non-null answer. On failure Answer sends null,
                // and the sell menu reads that as failure.
                return true;
            });
        }
    }
}
