/*
 * Looks up a user through the API by Steam and Discord identifiers, passed as query parameters,
 * and parses the reply into a User.
 */
using System;
using System.Threading.Tasks;
using Solvario.Fivem.Common;
using Solvario.Fivem.Common.Server;
using Solvario.Fivem.Core.Models;

namespace Solvario.Fivem.Core.Framework.Server.Api
{
    public static class UserService
    {
        public static async Task<User> GetUserFromIdentifiers(string steam, string discord)
        {
            var responseData = await ApiClient.PerformAsync("users/getWhitelistStateByIdentifier?steam=" + steam + "&discord=" + discord, HttpMethod.GET);

            // A blank reply returns null, while parse errors are not caught and reach the caller.
            if (!String.IsNullOrWhiteSpace(responseData))
            {
                return Json.Parse<User>(responseData);
            }

            return null;
        }
    }
}
