// Stand-in for the CAD web service (not the real one): the routes that the server scripts call, answering 401
// without the right key and 404 for what the store does not hold.
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Solvario.Fivem.Core.Models;

namespace CadApi
{
    public static class CadServer
    {
        public static Store Data { get; private set; }

        /// <summary>Loads seed.json anew, dropping every change.</summary>
        public static void Reset() => Data = Store.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));

        public static WebApplication Start(string url)
        {
            Reset();
            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            var app = builder.Build();
            app.Urls.Add(url);
            app.Use(async (context, next) =>
            {
                if (context.Request.Headers["X-PHOENIXCAD-FIVEMKEY"] != Data.ApiKey)
                {
                    context.Response.StatusCode = 401;
                    return;
                }
                await next(context);
            });
            Map(app);
            app.StartAsync().Wait();
            return app;
        }

        private static async Task<JsonObject> Body(HttpRequest request) =>
            JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) as JsonObject ?? new JsonObject();

        private static IResult Found(object value) => value == null ? Results.NotFound() : Results.Ok(value);

        private static void Map(WebApplication app)
        {
            var d = app.MapGroup("/api");

            d.MapGet("users/getWhitelistStateByIdentifier", (string steam, string discord) =>
            {
                var user = Data.Users.FirstOrDefault(u =>
                    (!string.IsNullOrEmpty(steam) && u.Steam == steam) || (!string.IsNullOrEmpty(discord) && u.Discord == discord));
                return Found(user == null ? null : Data.UserView(user));
            });

            d.MapGet("aop", () => Results.Json(Data.Aop));

            // Characters
            d.MapPost("character", async (HttpRequest request) =>
            {
                var body = await Body(request);
                var character = new Character
                {
                    CharacterId = Store.NextId(Data.Characters, c => c.CharacterId),
                    UserId = (int)body["userId"],
                    CashOnHand = (double)body["startMoney"],
                };
                Apply(character, body);
                Data.Characters.Add(character);
                return Results.Ok(Data.CharacterView(character));
            });
            d.MapPut("character/{id:int}", async (int id, HttpRequest request) =>
            {
                var character = Data.Characters.FirstOrDefault(c => c.CharacterId == id);
                if (character == null) return Results.NotFound();
                Apply(character, await Body(request));
                return Results.Ok(Data.CharacterView(character));
            });
            d.MapDelete("character/{id:int}", (int id) =>
                Data.Characters.RemoveAll(c => c.CharacterId == id) == 0 ? Results.NotFound() : Results.Ok());
            d.MapPost("character/{id:int}/cash", async (int id, HttpRequest request) =>
            {
                var character = Data.Characters.FirstOrDefault(c => c.CharacterId == id);
                if (character == null) return Results.NotFound();
                character.CashOnHand += (double)(await Body(request))["amount"];
                return Results.Ok(character.CashOnHand);
            });

            // Bank accounts
            d.MapGet("bank/accounts/ownedBy/{id:int}", (int id) => Data.BankAccounts.Where(a => a.CharacterId == id));
            d.MapPost("bank/account", async (HttpRequest request) =>
            {
                var body = await Body(request);
                var account = new BankAccount
                {
                    BankAccountId = Store.NextId(Data.BankAccounts, a => a.BankAccountId),
                    CharacterId = (int)body["characterId"],
                    AccountName = (string)body["accountName"],
                    Bank = (string)body["bank"],
                    Balance = (double)body["startingBalance"],
                };
                if (Data.Characters.All(c => c.CharacterId != account.CharacterId)) return Results.NotFound();
                Data.BankAccounts.Add(account);
                return Results.Ok(account);
            });
            d.MapPut("bank/account/{id:int}", async (int id, HttpRequest request) =>
            {
                var account = Data.BankAccounts.FirstOrDefault(a => a.BankAccountId == id);
                if (account == null) return Results.NotFound();
                account.AccountName = (string)(await Body(request))["accountName"] ?? account.AccountName;
                return Results.Ok(account);
            });
            d.MapDelete("bank/account/{id:int}", (int id) =>
                Data.BankAccounts.RemoveAll(a => a.BankAccountId == id) == 0 ? Results.NotFound() : Results.Ok());
            d.MapPost("bank/account/{id:int}/balance", async (int id, HttpRequest request) =>
            {
                var account = Data.BankAccounts.FirstOrDefault(a => a.BankAccountId == id);
                if (account == null) return Results.NotFound();
                account.Balance += (double)(await Body(request))["amount"];
                return Results.Ok(account.Balance);
            });

            // Properties
            d.MapGet("property/getProperties", () => Data.Properties);
            d.MapGet("property/getAddresses", () => Data.Addresses);
            d.MapGet("property/ownerships/byAddress/{id:int}", (int id) =>
                Data.Ownerships.Where(o => Data.Properties.Any(p => p.PropertyId == o.PropertyId && p.AddressId == id)).Select(Data.OwnershipView));
            d.MapGet("property/ownerships/ownedBy/{id:int}", (int id) =>
                Data.Ownerships.Where(o => o.CharacterId == id).Select(Data.OwnershipView));
            d.MapGet("property/ownerships/{id:int}", (int id) =>
                Found(Data.Ownerships.Where(o => o.CharacterPropertyId == id).Select(Data.OwnershipView).FirstOrDefault()));
            d.MapPost("property/ownership", async (HttpRequest request) =>
            {
                var body = await Body(request);
                var ownership = new Ownership
                {
                    CharacterPropertyId = Store.NextId(Data.Ownerships, o => o.CharacterPropertyId),
                    CharacterId = (int)body["characterId"],
                    PropertyId = (int)body["propertyId"],
                };
                if (Data.Characters.All(c => c.CharacterId != ownership.CharacterId) || Data.Properties.All(p => p.PropertyId != ownership.PropertyId))
                    return Results.NotFound();
                Data.Ownerships.Add(ownership);
                return Results.Ok(Data.OwnershipView(ownership));
            });
            d.MapDelete("property/ownership/{id:int}", (int id) =>
                Data.Ownerships.RemoveAll(o => o.CharacterPropertyId == id) == 0 ? Results.NotFound() : Results.Ok());

            // Vehicles
            d.MapGet("vehicle/getByPlate/{plate}", (string plate) =>
                Found(Data.Vehicles.FirstOrDefault(v => string.Equals(v.LicensePlate, plate, StringComparison.OrdinalIgnoreCase))));
            d.MapPost("vehicle/register", async (HttpRequest request) =>
            {
                var body = await Body(request);
                var vehicle = new Vehicle
                {
                    VehicleId = Store.NextId(Data.Vehicles, v => v.VehicleId),
                    LicensePlate = (string)body["licensePlate"],
                    CharacterId = (int)body["characterId"],
                };
                Data.Vehicles.Add(vehicle);
                return Results.Ok(vehicle);
            });
            d.MapPut("vehicle/update/{id:int}", async (int id, HttpRequest request) =>
            {
                var vehicle = Data.Vehicles.FirstOrDefault(v => v.VehicleId == id);
                if (vehicle == null) return Results.NotFound();
                var body = await Body(request);
                vehicle.LicensePlate = (string)body["licensePlate"] ?? vehicle.LicensePlate;
                vehicle.CharacterId = (int?)body["characterId"] ?? vehicle.CharacterId;
                return Results.Ok(vehicle);
            });
            d.MapDelete("vehicle/delete/{id:int}", (int id) =>
                Data.Vehicles.RemoveAll(v => v.VehicleId == id) == 0 ? Results.NotFound() : Results.Ok());
        }

        private static void Apply(Character character, JsonObject body)
        {
            character.FirstName = (string)body["firstName"] ?? character.FirstName;
            character.LastName = (string)body["lastName"] ?? character.LastName;
            character.Gender = (string)body["gender"] ?? character.Gender;
            character.DepartmentId = (int?)body["deptId"] ?? character.DepartmentId;
            if (body["dateOfBirth"] != null) character.DateOfBirth = DateTime.Parse((string)body["dateOfBirth"]);
        }
    }
}
