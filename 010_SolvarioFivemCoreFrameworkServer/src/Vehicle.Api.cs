/*
 * Sends vehicle lookups, registrations, updates and deletions to the API through
 * ApiClient.PerformAsync, using literal verb strings and parsing replies into Vehicle. No method
 * here catches exceptions, so request and parse failures reach the caller. A blank reply gives
 * null.
 */
using System;
using System.Threading.Tasks;
using Solvario.Fivem.Common;
using Solvario.Fivem.Common.Server;
using Solvario.Fivem.Core.Models;

namespace Solvario.Fivem.Core.Framework.Server.Api
{
    public static class VehicleService
    {
        public static async Task<Vehicle> GetVehicleByPlateAsync(string licensePlate)
        {
            var responseData = await ApiClient.PerformAsync("vehicle/getByPlate/" + licensePlate, "GET");

            if (!String.IsNullOrWhiteSpace(responseData))
            {
                // A non-blank reply that Json.Parse turns into null becomes an empty Vehicle, so a
                // null result from this method only means the reply was blank.
                return Json.Parse<Vehicle>(responseData) ?? new Vehicle();
            }

            return null;
        }

        public static async Task<Vehicle> RegisterVehicleAsync(string json)
        {
            var responseData = await ApiClient.PerformAsync("vehicle/register", "POST", json);

            if (!String.IsNullOrWhiteSpace(responseData))
            {
                return Json.Parse<Vehicle>(responseData);
            }

            return null;
        }

        public static async Task<Vehicle> UpdateVehicleAsync(int vehicleId, string json)
        {
            // The id goes in the path and json is sent as the PUT body; for example, id 12 targets
            // vehicle/update/12.
            var responseData = await ApiClient.PerformAsync($"vehicle/update/{vehicleId}", "PUT", json);

            if (!String.IsNullOrWhiteSpace(responseData))
            {
                return Json.Parse<Vehicle>(responseData);
            }

            return null;
        }

        public static async Task DeleteVehicleAsync(int vehicleId)
        {
            // Any reply body is ignored, so only an exception signals failure.
            await ApiClient.PerformAsync($"vehicle/delete/{vehicleId}", "DELETE");
        }
    }
}
