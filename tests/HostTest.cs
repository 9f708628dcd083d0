using System;
using CadApi;
using CitizenFX.Core;
using FxHost;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Solvario.Tests
{
    /// <summary>
    /// A fresh host per test, against the CAD stand-in on localhost:5000 with its seed data.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        public const string Alex = "Alex steam:11000010a0b0c01 discord:300000000000000001 license:alex1 ip:127.0.0.1";
        public const string Jordan = "Jordan steam:11000010a0b0c02 discord:300000000000000002 license:jordan2";
        public const string Dana = "Dana steam:11000010a0b0c03 license:dana3";
        public const string Sam = "Sam steam:11000010a0b0c04 license:sam4";

        private static WebApplication _cad;

        protected readonly Host Host;

        protected HostTest(params string[] config)
        {
            StartCad();
            CadServer.Reset();
            Host = new Host(null, config);
        }

        protected static void StartCad() => _cad ??= CadServer.Start("http://localhost:5000");

        protected static void StopCad()
        {
            _cad?.StopAsync().Wait();
            _cad = null;
        }

        public void Dispose() => Host.Dispose();

        /// <summary>Connects a player ("NAME IDENTIFIER...") and waits for the connect queue's answer.</summary>
        protected string Connect(string player)
        {
            Host.Send("connect " + player);
            return Host.WaitUntil(l => l.EndsWith("] admitted") || l.Contains("] refused:"), 8000, "admitted or refused");
        }

        /// <summary>Connects a player and waits for the character screen.</summary>
        protected void Join(string player)
        {
            Connect(player);
            Host.WaitFor("nui {\"type\":\"CORE_SEND_CHARACTERS_AND_DATA\"");
        }

        /// <summary>The page's spawnAsAt for a seed character, as the CAD holds it, at a place.</summary>
        protected static string SpawnAs(int player, int characterId, string ownershipId = "", float x = 195.17f, float y = -933.77f, float z = 30.69f)
        {
            var character = CadServer.Data.CharacterView(CadServer.Data.Characters.Single(c => c.CharacterId == characterId));
            var json = System.Text.Json.JsonSerializer.Serialize(character);
            return $"{player} nui spawnAsAt " + JsonConvert.SerializeObject(new { json, ownershipId, xPos = $"{x}", yPos = $"{y}", zPos = $"{z}" });
        }

        /// <summary>Plays a seed character, moved at once (no cloud switch).</summary>
        protected void Play(int player, int characterId, float x = 195.17f, float y = -933.77f, float z = 30.69f)
        {
            Send($"{player} nui saveSettings {{\"cloud\":\"false\",\"dark\":\"true\"}}", $"[{player}] local event PD:Framework:UserChanged");
            Send(SpawnAs(player, characterId, "", x, y, z), $"[{player}] ped at");
        }

        /// <summary>From now on, prints each server event a player's scripts send: "[ID] to server NAME JSON".</summary>
        protected void ShowEventsToServer()
        {
            var toServer = ClientRuntime.ToServer;
            ClientRuntime.ToServer = (player, name, json) => { Host.Print($"[{player}] to server {name} {json}"); toServer(player, name, json); };
        }

        protected string Send(string line, params string[] expected)
        {
            Host.Send(line);
            return expected.Length == 0 ? null : Host.WaitFor(expected);
        }
    }
}
