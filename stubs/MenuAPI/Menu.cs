// Stand-in for the MenuAPI menu library (not the real one): a menu is a titled list of items; an open menu prints
// its items, one line each, for the player who opened it, and the host's `ID menu N` chooses item N.
using System.Collections.Generic;
using CitizenFX.Core;
using CitizenFX.Core.Native;

namespace MenuAPI
{
    public class MenuItem
    {
        public MenuItem(string text, string description = null)
        {
            Text = text;
            Description = description;
        }

        public string Text { get; set; }

        public string Description { get; set; }
    }

    public class Menu
    {
        public delegate void ItemSelectEvent(Menu menu, MenuItem menuItem, int itemIndex);

        public delegate void MenuClosedEvent(Menu menu);

        private readonly List<MenuItem> _items = new List<MenuItem>();
        private int _player;
        private string _resource;

        public Menu(string name, string subtitle)
        {
            MenuTitle = name;
            MenuSubtitle = subtitle;
        }

        public string MenuTitle { get; set; }

        public string MenuSubtitle { get; set; }

        private bool Visible => MenuController.Open.TryGetValue(_player, out var open) && open == this;

        public event ItemSelectEvent OnItemSelect;

        public event MenuClosedEvent OnMenuClose;

        public void AddMenuItem(MenuItem item)
        {
            _items.Add(item);
            if (Visible) Print(_items.Count - 1);
        }

        public void OpenMenu()
        {
            MenuController.CloseAllMenus();
            _player = Game.Player.ServerId;
            _resource = API.GetCurrentResourceName();
            MenuController.Open[_player] = this;
            Debug.WriteLine($"menu {MenuTitle}: {MenuSubtitle}");
            for (var i = 0; i < _items.Count; i++) Print(i);
        }

        public void CloseMenu()
        {
            if (!Visible) return;
            MenuController.Open.Remove(_player);
            Debug.WriteLine($"menu closed: {MenuTitle}");
            OnMenuClose?.Invoke(this);
        }

        private void Print(int index) => Debug.WriteLine($"menu {index}: {_items[index].Text}");

        internal void Select(int index)
        {
            if (index >= 0 && index < _items.Count) ClientRuntime.Run(_player, _resource, () => OnItemSelect?.Invoke(this, _items[index], index));
        }
    }

    public static class MenuController
    {
        internal static readonly Dictionary<int, Menu> Open = new Dictionary<int, Menu>();

        /// <summary>Nothing to keep here: an open menu is found by the player who opened it.</summary>
        public static void AddMenu(Menu menu) { }

        public static void CloseAllMenus()
        {
            if (Open.TryGetValue(Game.Player.ServerId, out var menu)) menu.CloseMenu();
        }

        /// <summary>The host's: a new host forgets every menu.</summary>
        public static void Reset()
        {
            Open.Clear();
        }

        /// <summary>The host's `ID menu N`: false when that player has no menu open.</summary>
        public static bool Select(int player, int index)
        {
            if (!Open.TryGetValue(player, out var menu)) return false;
            menu.Select(index);
            return true;
        }
    }
}
