// Stand-in for the game's interface: the map with its modes, pins, icon types and clicks (a
// screen point is the world's x/z), the message display that keeps what it showed, the
// inventory window, the word list with the game's own words, and input (keys and pointer, host-set).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite m_icon;
        public bool m_save, m_checked;
    }

    public class LocationSpriteData
    {
        public string m_name = "";
        public Sprite m_icon;
    }

    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public Vector3 m_mapCenter;
    public float m_removeRadius = 8f;
    public List<LocationSpriteData> m_locationIcons = new List<LocationSpriteData>();
    public List<PinData> m_pins = new List<PinData>();
    public bool[] m_visibleIconTypes = Enumerable.Repeat(true, Enum.GetValues<PinType>().Length).ToArray();
    private bool m_pinUpdateRequired;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    // The pins are redrawn from m_pins and m_visibleIconTypes when a change asks for it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { m_pinUpdateRequired = false; }

    public bool IsPinVisible(PinData pin) => m_mode != MapMode.None && m_visibleIconTypes[(int)pin.m_type];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapMode(MapMode mode) { m_mode = mode; }

    public void ShowPointOnMap(Vector3 point)
    {
        if (Game.m_noMap) return;
        SetMapMode(MapMode.Large);
        m_mapCenter = point;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
        m_pinUpdateRequired = true;
    }

    public Vector3 ScreenToWorldPoint(Vector3 screenPoint) => new Vector3(screenPoint.x, 0f, screenPoint.y);

    private PinData PinUnderPointer()
    {
        Vector3 point = ScreenToWorldPoint(ZInput.pointerPosition);
        return m_pins.Where(p => IsPinVisible(p) && Utils.DistanceXZ(p.m_pos, point) <= m_removeRadius)
            .OrderBy(p => Utils.DistanceXZ(p.m_pos, point)).FirstOrDefault();
    }

    // A left click checks or unchecks the pin under the pointer.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftClick()
    {
        // The pin is looked up within m_removeRadius in world units at any zoom, while the game
        // scales that radius with the large map's zoom.
        PinData pin = PinUnderPointer();
        if (pin != null) pin.m_checked = !pin.m_checked;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapDblClick() => AddPin(ScreenToWorldPoint(ZInput.pointerPosition), PinType.Icon0, "", true, false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapMiddleClick() => AddPin(ScreenToWorldPoint(ZInput.pointerPosition), PinType.Ping, "", false, false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePinUnderPointer()
    {
        PinData pin = PinUnderPointer();
        if (pin != null) RemovePin(pin);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public readonly List<string> m_messages = new List<string>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        // Each message is printed and kept at once, while the game queues top-left messages and
        // shows them one after another.
        text = Localization.instance.Localize(text);
        m_messages.Add(text);
        Console.WriteLine("[" + type + "] " + text);
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private bool m_visible;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;
}

public class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        ["piece_portal"] = "Portal", ["piece_portal_tag"] = "Tag", ["piece_portal_settag"] = "Set tag",
        ["piece_portal_connected"] = "Connected", ["piece_portal_unconnected"] = "Not connected", ["KEY_Use"] = "E",
        ["msg_blocked"] = "Portals are blocked in this world", ["msg_blockedbyboss"] = "Portals are blocked during a boss fight",
        ["msg_noteleport"] = "You can't teleport with these items"
    };

    public static Localization instance => s_instance ??= new Localization();

    public void AddWord(string key, string word) => m_words[key] = word;

    // Unknown words stay as they are.
    public string Localize(string text) => Regex.Replace(text ?? "", @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);

    /// <summary>
    /// Both overloads leave an unknown $word unchanged, while the game shows a missing word in
    /// square brackets.
    /// </summary>
    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        for (int i = 0; i < words.Length; i++) result = result.Replace("$" + (i + 1), words[i]);
        return result;
    }
}

// Keys and pointer as the host sets them; a key is "down" on the first frame it is held.
public static class ZInput
{
    private static readonly Dictionary<KeyCode, int> s_held = new Dictionary<KeyCode, int>();

    public static Vector3 pointerPosition { get; set; }

    public static void SetKey(KeyCode key, bool held)
    {
        if (!held) s_held.Remove(key);
        else if (!s_held.ContainsKey(key)) s_held[key] = Time.frameCount + 1;
    }

    public static bool GetKey(KeyCode key, bool logWarning = true) => s_held.ContainsKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_held.TryGetValue(key, out int frame) && frame == Time.frameCount;
}
