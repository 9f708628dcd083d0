// Stand-in host, client side (not FiveM): each admitted player's client scripts and game state.
namespace FxHost
{
    public partial class Host
    {
        private void ResetClients() { }

        private void PumpClients() { }

        private void AddClient(int id, string name) { }

        private void RemoveClient(int id) { }

        private void ClientEvent(int id, string name, string json) { }

        private bool ClientCommand(int id, string name, string[] args, string raw) => false;

        private void PlayerInput(int id, string[] words, string line) => Print($"[{id}] unknown input {line}");
    }
}
