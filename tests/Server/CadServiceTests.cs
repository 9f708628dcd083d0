/*
 * Calls the framework's CAD API services directly, against the CAD server and its seed data
 * started by HostTest. It checks user lookup by identifiers and the create, read, update and
 * delete paths for property ownerships and vehicles. Each test deletes what it creates, and the
 * base constructor calls CadServer.Reset before every test.
 */
using System.Linq;
using System.Threading.Tasks;
using Solvario.Fivem.Core.Framework.Server.Api;
using Xunit;

namespace Solvario.Tests.Server
{
    public class CadServiceTests : HostTest
    {
        [Fact]
        public async Task UserService_FindsBySteamOrDiscord()
        {
            // An empty Steam id with a Discord id still finds the user. An unknown Steam id with
            // an empty Discord id gives null.
            var user = await UserService.GetUserFromIdentifiers("", "300000000000000001");
            Assert.Equal("Alex Carter", user.Name);
            Assert.Equal(120, user.GetRankForDepartment(1).Salary);
            Assert.Equal("CIV", user.Characters.Single(c => c.CharacterId == 2).Department.ShortName);
            Assert.Null(await UserService.GetUserFromIdentifiers("nobody", ""));
        }

        [Fact]
        public async Task PropertyService_ReadsAndWritesOwnerships()
        {
            Assert.Equal(4, (await PropertyService.GetPropertyAddresses()).Count);
            Assert.Equal(4, (await PropertyService.GetProperties()).Count);
            Assert.Equal("Lisa", (await PropertyService.GetOwnershipsByAddress(1)).Single().Character.FirstName);
            // The ownership is posted as raw JSON text with camel-case keys, and the record comes
            // back with its property filled in.
            var bought = await PropertyService.CreatePropertyOwnership("{\"characterId\":1,\"propertyId\":3}");
            Assert.Equal("Eclipse Towers, Apt 31", bought.Property.PropertyName);
            Assert.Single(await PropertyService.GetCharacterProperties(1));
            Assert.Equal(1, (await PropertyService.GetPropertyOwnershipById(bought.CharacterPropertyId)).CharacterId);
            await PropertyService.DeletePropertyOwnership(bought.CharacterPropertyId);
            Assert.Empty(await PropertyService.GetCharacterProperties(1));
            Assert.Null(await PropertyService.GetPropertyOwnershipById(bought.CharacterPropertyId));
            // A character id the CAD does not hold makes the create return null instead of
            // throwing.
            Assert.Null(await PropertyService.CreatePropertyOwnership("{\"characterId\":99,\"propertyId\":1}"));
        }

        [Fact]
        public async Task VehicleService_RegistersUpdatesAndDeletes()
        {
            Assert.Equal(2, (await VehicleService.GetVehicleByPlateAsync("46EEK572")).CharacterId);
            var vehicle = await VehicleService.RegisterVehicleAsync("{\"licensePlate\":\"NEW123\",\"characterId\":3}");
            Assert.Equal(3, (await VehicleService.GetVehicleByPlateAsync("NEW123")).CharacterId);
            // A partial JSON body updates only the plate. After the delete, looking up the new
            // plate gives null.
            Assert.Equal("NEW124", (await VehicleService.UpdateVehicleAsync(vehicle.VehicleId, "{\"licensePlate\":\"NEW124\"}")).LicensePlate);
            await VehicleService.DeleteVehicleAsync(vehicle.VehicleId);
            Assert.Null(await VehicleService.GetVehicleByPlateAsync("NEW124"));
        }
    }
}
