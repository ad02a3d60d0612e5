using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace VikingsPortals
{
    // The portal pins on the map: one per registered portal while a choice runs, or while the
    // player has switched them on with MapPinsKey.
    internal static class PortalPins
    {
        // The game's portal icon type; it stays visible while other icons are hidden.
        public static readonly int PinType = (int)Minimap.PinType.Icon4;

        public static readonly Dictionary<Minimap.PinData, ZDO> Shown = new Dictionary<Minimap.PinData, ZDO>();

        public static bool Visible { get; private set; }
        public static bool[] IconTypes { get; private set; }
        public static List<Minimap.PinData> AllPins { get; private set; }

        private static bool _dirty;
        private static bool _onMap;
        private static Sprite _icon;

        static PortalPins()
        {
            // Pins on the map follow portals placed, removed or found by the scan.
            PortalRegistry.Changed += () =>
            {
                if (_onMap) Refresh();
            };
        }

        // Called by the map every frame, so the pins also follow the map being opened and closed.
        public static void Track(bool[] iconTypes, List<Minimap.PinData> pins)
        {
            IconTypes = iconTypes;
            AllPins = pins;
            bool wanted = PortalSelection.Active || (Visible && OnShownMap(Minimap.instance));
            if (wanted == _onMap) return;
            if (wanted) Refresh();
            else Clear();
        }

        // Without MapPinsOnMinimap, switched-on pins show only while the large map is open.
        public static bool OnShownMap(Minimap minimap)
        {
            if (minimap == null) return false;
            return VikingsPortalsPlugin.MapPinsOnMinimap.Value ? minimap.m_mode != Minimap.MapMode.None : minimap.m_mode == Minimap.MapMode.Large;
        }

        public static bool ConsumeDirty()
        {
            bool dirty = _dirty;
            _dirty = false;
            return dirty;
        }

        public static void MarkDirty() { _dirty = true; }

        public static bool KeyDown()
        {
            KeyboardShortcut shortcut = VikingsPortalsPlugin.MapPinsKey.Value;
            return shortcut.MainKey != KeyCode.None && ZInput.GetKeyDown(shortcut.MainKey, false)
                && shortcut.Modifiers.All(modifier => ZInput.GetKey(modifier, false));
        }

        // Typing a portal name must not toggle the pins.
        public static bool TakesInput() { return !TextInput.IsVisible(); }

        public static void ToggleVisible()
        {
            Visible = !Visible;
            if (Visible) Refresh();
            else if (!PortalSelection.Active) Clear();
        }

        public static void Refresh()
        {
            Clear();
            Minimap minimap = Minimap.instance;
            if (minimap == null) return;
            HashSet<string> favorites = PortalFavorites.Keys();
            foreach (ZDO zdo in PortalRegistry.All)
            {
                bool favorite = favorites.Contains(FavoriteList.Key(zdo.GetPosition()));
                Minimap.PinData pin = minimap.AddPin(zdo.GetPosition(), (Minimap.PinType)PinType, zdo.GetString("tag", ""), false, favorite);
                pin.m_icon = Icon();
                Shown[pin] = zdo;
            }
            _onMap = true;
            MarkDirty();
        }

        public static void Clear()
        {
            Minimap minimap = Minimap.instance;
            if (minimap != null)
            {
                foreach (Minimap.PinData pin in Shown.Keys) minimap.RemovePin(pin);
            }
            Shown.Clear();
            _onMap = false;
            MarkDirty();
        }

        // The shown pin nearest the pointer's map point, within the radius the map uses for pins.
        public static Minimap.PinData PinNear(Minimap minimap, Vector3 pointer)
        {
            Vector3 point = minimap.ScreenToWorldPoint(pointer);
            Minimap.PinData nearest = null;
            float best = minimap.m_removeRadius;
            foreach (Minimap.PinData pin in Shown.Keys)
            {
                float distance = Utils.DistanceXZ(pin.m_pos, point);
                if (distance > best) continue;
                best = distance;
                nearest = pin;
            }
            return nearest;
        }

        // Decoded once from the PNG embedded in the plug-in.
        private static Sprite Icon()
        {
            if (_icon != null) return _icon;
            using Stream stream = typeof(PortalPins).Assembly.GetManifestResourceStream("VikingsPortals.icons.portal_pin.png");
            var data = new byte[stream.Length];
            stream.ReadExactly(data);
            if (!PngImage.TryDecode(data, out int width, out int height, out Color32[] pixels)) return null;
            var texture = new Texture2D(width, height) { name = "vportals_pin" };
            texture.SetPixels32(pixels);
            texture.Apply();
            _icon = Sprite.Create(texture, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f));
            return _icon;
        }
    }
}
