/*
 * Wraps the property endpoints of the backend API. Each method builds a relative path, sends it
 * through ApiClient.PerformAsync, and parses the JSON reply with Json.Parse into the core property
 * models. The read methods catch every exception and return null, so callers cannot tell a failed
 * request from a missing record. Creating and deleting an ownership let exceptions reach the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Solvario.Fivem.Common;
using Solvario.Fivem.Common.Server;
using Solvario.Fivem.Core.Models;

namespace Solvario.Fivem.Core.Framework.Server.Api
{
    public static class PropertyService
    {
        /// <summary>
        /// Fetches ownership records for one address id; for example, id 7 requests
        /// property/ownerships/byAddress/7.
        /// </summary>
        public static async Task<List<CharacterProperty>> GetOwnershipsByAddress(int addressId)
        {
            try
            {
                var responseData = await ApiClient.PerformAsync($"property/ownerships/byAddress/{addressId}", "GET");

                return Json.Parse<List<CharacterProperty>>(responseData);
            }
            catch
            {
                // Both a failed request and an unparseable reply end up here, so a null result can
                // mean either.
                return null;
            }
        }
        public static async Task<ICollection<Property>> GetProperties()
        {
            try
            {
                var responseData = await ApiClient.PerformAsync("property/getProperties", "GET");
                return Json.Parse<ICollection<Property>>(responseData);
            }
            catch
            {
                return null;
            }

        }

        public static async Task<ICollection<PropertyAddress>> GetPropertyAddresses()
        {
            try
            {
                var responseData = await ApiClient.PerformAsync("property/getAddresses", "GET");
                return Json.Parse<ICollection<PropertyAddress>>(responseData);
            }
            catch
            {
                return null;
            }
        }

        public static async Task<ICollection<CharacterProperty>> GetCharacterProperties(int characterId)
        {
            try
            {
                var responseData = await ApiClient.PerformAsync($"property/ownerships/ownedBy/{characterId}", "GET");
                return Json.Parse<ICollection<CharacterProperty>>(responseData);
            }
            catch
            {
                return null;
            }
        }

        public static async Task<CharacterProperty> GetPropertyOwnershipById(int ownershipId)
        {
            try
            {
                // HttpMethod.GET holds the same string as the literal "GET" used by the other read
                // methods.
                var responseData = await ApiClient.PerformAsync($"property/ownerships/{ownershipId}", HttpMethod.GET);
                return Json.Parse<CharacterProperty>(responseData);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The json argument is sent unchanged as the POST body. There is no try/catch here, so
        /// request or parse errors reach the caller.
        /// </summary>
        public static async Task<CharacterProperty> CreatePropertyOwnership(string json)
        {
            var responseData = await ApiClient.PerformAsync("property/ownership", HttpMethod.POST, json);

            // A blank or whitespace-only reply returns null without attempting a parse.
            if (!string.IsNullOrWhiteSpace(responseData))
            {
                return Json.Parse<CharacterProperty>(responseData);
            }

            return null;
        }

        /// <summary>
        /// The reply body is discarded, so success is only signalled by the task completing without
        /// an exception.
        /// </summary>
        public static async Task DeletePropertyOwnership(int ownershipId)
        {
            await ApiClient.PerformAsync($"property/ownership/{ownershipId}", HttpMethod.DELETE);
        }
    }
}
