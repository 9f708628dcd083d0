/*
 * Sends character create, update and delete requests to the CAD service through ApiClient and
 * parses the returned JSON into a Character.
 */
using System;
using System.Threading.Tasks;
using Solvario.Fivem.Common;
using Solvario.Fivem.Common.Server;
using Solvario.Fivem.Core.Models;

namespace Solvario.Fivem.Core.Framework.Server.Api
{
    /// <summary>
    /// Characters in the CAD; request exceptions reach the caller, a blank response gives null.
    /// </summary>
    public static class CharacterService
    {
        public static async Task<Character> CreateCharacterAsync(string json)
        {
            var responseData = await ApiClient.PerformAsync("character", HttpMethod.POST, json);

            // A blank body, including the "" that ApiClient gives for a 404, returns null instead
            // of being parsed.
            if (!String.IsNullOrWhiteSpace(responseData))
            {
                return Json.Parse<Character>(responseData);
            }

            return null;
        }

        public static async Task<Character> UpdateCharacterAsync(int characterId, string json)
        {
            var responseData = await ApiClient.PerformAsync($"character/{characterId}", HttpMethod.PUT, json);

            if (!String.IsNullOrWhiteSpace(responseData))
            {
                return Json.Parse<Character>(responseData);
            }

            return null;
        }

        public static async Task DeleteCharacterAsync(int characterId)
        {
            // The response body is discarded, but a non-2xx status other than 404 still throws to
            // the caller.
            await ApiClient.PerformAsync($"character/{characterId}", HttpMethod.DELETE);
        }
    }
}
