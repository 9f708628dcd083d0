using System.Collections.Generic;
using System.Threading.Tasks;
using CitizenFX.Core;
using CitizenFX.Core.Native;

namespace Solvario.Fivem.Common.Client
{
    /// <summary>
    /// Sprites and text in 1280x720 pixels. What is drawn stays on screen for a few seconds, drawn each frame by
    /// the resource that drew it; drawing again after that card was put up starts a new card in its place.
    /// </summary>
    public static class Draw
    {
        public const int SHOW_MS = 8000;
        private const int CARD_GAP_MS = 1000;

        private class Card
        {
            public readonly List<System.Action> Items = new List<System.Action>();
            public System.DateTime LastDrawn;
        }

        private static readonly Dictionary<string, Card> _cards = new Dictionary<string, Card>();

        public struct Colour
        {
            public Colour(int r, int g, int b, int a)
            {
                R = r;
                G = g;
                B = b;
                A = a;
            }

            public int R, G, B, A;
        }

        public struct Position
        {
            public Position(float x, float y, int font)
            {
                X = x;
                Y = y;
                Font = font;
            }

            public float X, Y;
            public int Font;
        }

        private static string Key => $"{API.GetPlayerServerId(API.PlayerId())}:{API.GetCurrentResourceName()}";

        private static void Add(System.Action item)
        {
            if (!_cards.TryGetValue(Key, out var card) || (System.DateTime.UtcNow - card.LastDrawn).TotalMilliseconds > CARD_GAP_MS)
                _cards[Key] = card = new Card();
            card.Items.Add(item);
            card.LastDrawn = System.DateTime.UtcNow;
        }

        public static void Sprite(string dict, string name, float x, float y, float width, float height, float rotation, Colour colour)
        {
            Add(() => API.DrawSprite(dict, name, (x + width / 2) / 1280f, (y + height / 2) / 720f, width / 1280f, height / 720f, rotation, 255, 255, 255, colour.A));
        }

        public static void Text(string text, Position position, Colour colour, float scale)
        {
            Add(() =>
            {
                API.SetTextFont(position.Font);
                API.SetTextScale(scale, scale);
                API.SetTextColour(colour.R, colour.G, colour.B, colour.A);
                API.BeginTextCommandDisplayText("STRING");
                API.AddTextComponentSubstringPlayerName(text);
                API.EndTextCommandDisplayText(position.X / 1280f, position.Y / 720f);
            });
        }

        /// <summary>
        /// Drops what this resource had on screen, as a script starts.
        /// </summary>
        internal static void Forget() => _cards.Remove(Key);

        /// <summary>
        /// Draws this resource's card while it is shown.
        /// </summary>
        internal static async Task DrawFrame()
        {
            if (_cards.TryGetValue(Key, out var card) && (System.DateTime.UtcNow - card.LastDrawn).TotalMilliseconds <= SHOW_MS)
            {
                foreach (var item in card.Items) item();
            }
            await BaseScript.Delay(0);
        }
    }
}
