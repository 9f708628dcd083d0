// Stand-in host, client side (not FiveM): each admitted player's client scripts, in the shared game world of the
// client stand-in, the interiors at the CAD seed's property coordinates, and the player's input (nui, key, goto,
// event, menu, export).
using System.IO;
using System.Linq;
using CitizenFX.Core;

namespace FxHost
{
    public partial class Host
    {
        private void ResetClients()
        {
            ClientRuntime.Reset();
            MenuAPI.MenuController.Reset();
            ClientRuntime.Output = Print;
            ClientRuntime.ToServer = (player, name, json) => _deliveries.Enqueue(() => ServerRuntime.Event(name, player, json));
            ClientRuntime.LoadFile = (resource, file) =>
            {
                var path = Path.Combine(Root ?? "", resource, file);
                return File.Exists(path) ? File.ReadAllText(path) : null;
            };
        }

        /// <summary>The world's interiors: where the CAD seed's properties are.</summary>
        private void LoadInteriors()
        {
            var seed = Path.Combine(Root, "stubs", "CadApi", "seed.json");
            if (!File.Exists(seed)) return;
            foreach (var c in Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(seed))["properties"].Select(p => p["coordinate"]))
                ClientRuntime.AddInterior((float)c["x"], (float)c["y"], (float)c["z"]);
        }

        private void PumpClients() => ClientRuntime.Pump();

        private void AddClient(int id, string name)
        {
            ClientRuntime.AddPlayer(id, name);
            foreach (var (resource, type) in _clientResources) ClientRuntime.Create(id, type, resource);
        }

        private void RemoveClient(int id) => ClientRuntime.RemovePlayer(id);

        private void ClientEvent(int id, string name, string json) => ClientRuntime.Event(id, name, json);

        private bool ClientCommand(int id, string name, string[] args, string raw) => ClientRuntime.Command(id, name, args, raw);

        private void PlayerInput(int id, string[] words, string line)
        {
            switch (words[1])
            {
                case "nui":
                    if (!ClientRuntime.Nui(id, words[2], Rest(line, 3) is var body && body.Length > 0 ? body : "{}"))
                        Print($"[{id}] no page callback {words[2]}");
                    return;
                case "key":
                    ClientRuntime.Key(id, words[2]);
                    return;
                case "goto":
                    ClientRuntime.Goto(id, float.Parse(words[2]), float.Parse(words[3]), float.Parse(words[4]));
                    return;
                case "event":
                    ClientRuntime.Event(id, words[2], Rest(line, 3));
                    return;
                case "menu":
                    if (!MenuAPI.MenuController.Select(id, int.Parse(words[2]))) Print($"[{id}] no menu open");
                    return;
                case "export":
                    Print($"[{id}] export {words[2]} {words[3]}: {Newtonsoft.Json.JsonConvert.SerializeObject(ClientRuntime.Export(id, words[2], words[3]))}");
                    return;
            }
            Print($"[{id}] unknown input {line}");
        }
    }
}
