/*
 * Answers the economy client's callbacks by calling the CAD's bank and cash routes. Account reads
 * and writes send back the raw response body. Balance and cash changes go through AddAmount and
 * send back the new value as a number. Failures reach the client as null through Answer, and
 * account deletion sends no answer.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CitizenFX.Core;
using Solvario.Fivem.Common;
using Solvario.Fivem.Common.Server;

namespace Core.Economy.Server
{
    /// <summary>
    /// The economy's server script: answers the economy client's callbacks through the CAD's bank and cash
    /// routes, where balances and cash are kept.
    /// </summary>
    public class Main : ServerCommonScript
    {
        [EventHandler("PD:Server:CB:GetCharactersBankAccounts")]
        internal async void OnGetCharactersBankAccounts([FromSource] Player player, string guid, List<object> args)
        {
            // The body is returned as text, so a 404 reaches the client as "" and a failure as
            // null.
            await Answer(player, guid, async () => await ApiClient.PerformAsync($"bank/accounts/ownedBy/{Convert.ToInt32(args[0])}", "GET"));
        }

        [EventHandler("PD:Server:CB:CreateBankAccount")]
        internal async void OnCreateBankAccount([FromSource] Player player, string guid, List<object> args)
        {
            await Answer(player, guid, async () => await ApiClient.PerformAsync("bank/account", "POST", args[0].ToString()));
        }

        [EventHandler("PD:Server:CB:UpdateBankAccount")]
        internal async void OnUpdateBankAccount([FromSource] Player player, string guid, List<object> args)
        {
            await Answer(player, guid, async () => await ApiClient.PerformAsync($"bank/account/{Convert.ToInt32(args[0])}", "PUT", args[1].ToString()));
        }

        [EventHandler("PD:CB:Server:ModifyBankAccountBalance")]
        internal async void OnModifyBankAccountBalance([FromSource] Player player, string guid, List<object> args)
        {
            // args[0] is the account id and args[1] the amount. A Convert failure throws inside
            // the lambda and comes back to the client as null.
            await Answer(player, guid, () => AddAmount($"bank/account/{Convert.ToInt32(args[0])}/balance", Convert.ToDouble(args[1])));
        }

        [EventHandler("PD:Server:CB:UpdateCharacterCash")]
        internal async void OnUpdateCharacterCash([FromSource] Player player, string guid, List<object> args)
        {
            await Answer(player, guid, () => AddAmount($"character/{Convert.ToInt32(args[0])}/cash", Convert.ToDouble(args[1])));
        }

        /// <summary>
        /// No guid is taken, so the client hears nothing back, and a failure is only logged.
        /// </summary>
        [EventHandler("PD:Server:DeleteBankAccount")]
        internal async void OnDeleteBankAccount([FromSource] Player player, int accountId)
        {
            try
            {
                await ApiClient.PerformAsync($"bank/account/{accountId}", "DELETE");
            }
            catch (Exception e)
            {
                Debug.WriteLine($"ECONOMY: could not close bank account {accountId}: {e.Message}");
            }
        }

        /// <summary>
        /// Adds the amount (negative to take) where the CAD keeps it; the new value, or null when the CAD does
        /// not hold it.
        /// </summary>
        private static async Task<object> AddAmount(string path, double amount)
        {
            // Example: for path bank/account/12/balance with amount -50, this posts an object
            // whose only property is amount, set to -50.
            var result = await ApiClient.PerformAsync(path, "POST", Json.Stringify(new { amount }));
            // A blank body, including the "" from a 404, gives null; any other body is parsed as a
            // double.
            return string.IsNullOrWhiteSpace(result) ? null : (object)Json.ParseStruct<double>(result);
        }
    }
}
