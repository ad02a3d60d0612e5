// Stand-in for the game's world: the game with vanilla portal pairing and player stats, the
// player (carried items, messages, teleport, placing where its ghost stands), the scene with its
// prefabs, global keys and boss events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum PlayerStatType { PortalsUsed }

public enum GlobalKeys { NoPortals, NoBossPortals }

public class Game : MonoBehaviour
{
    public static Game instance;
    public static bool m_noMap;
    public readonly Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { StartCoroutine(ConnectPortalsCoroutine()); }

    private IEnumerator ConnectPortalsCoroutine()
    {
        while (true)
        {
            ConnectPortals();
            yield return new WaitForSeconds(5f);
        }
    }

    // Vanilla pairing: a portal keeps a target with its own tag, else takes a free one with it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConnectPortals()
    {
        List<ZDO> portals = ZDOMan.instance.GetPortals().SelectMany(sector => sector.Value).ToList();
        foreach (ZDO zdo in portals)
        {
            ZDO target = ZDOMan.instance.GetZDO(zdo.GetConnection());
            if (target == null || target.GetString("tag") != zdo.GetString("tag")) zdo.SetConnection(ZDOID.None);
        }
        foreach (ZDO zdo in portals.Where(z => z.GetConnection().IsNone()))
        {
            ZDO match = portals.Find(o => o != zdo && o.GetConnection().IsNone() && o.GetString("tag") == zdo.GetString("tag"));
            if (match == null) continue;
            zdo.SetConnection(match.m_uid);
            match.SetConnection(zdo.m_uid);
        }
    }

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f)
    {
        m_playerStats.TryGetValue(stat, out float value);
        m_playerStats[stat] = value + amount;
    }
}

public class Inventory
{
    private readonly List<(string name, bool teleportable)> m_items = new List<(string, bool)>();

    public void AddItem(string name, bool teleportable) => m_items.Add((name, teleportable));
    public bool IsTeleportable() => m_items.All(item => item.teleportable);
}

public class Character : MonoBehaviour
{
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory();
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public string m_playerName = "";
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private GameObject m_placementGhost;
    private readonly long m_playerID = Utils.GenerateUID();

    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public bool IsTeleportable() => m_inventory.IsTeleportable();

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg);
    }

    /// <summary>
    /// Moves the player at once and always returns true. The game's own TeleportTo refuses while a
    /// teleport is under way and moves the player over later frames while the target area loads.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    // The ghost is a copy of the piece made with network init off, so it has no ZDO.
    public void SetupPlacementGhost(Piece piece, Vector3 position, Quaternion rotation)
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        ZNetView.m_forceDisableInit = true;
        m_placementGhost = Instantiate(piece.gameObject, position, rotation);
        ZNetView.m_forceDisableInit = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (m_placementGhost == null) return false;
        GameObject built = Instantiate(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        built.GetComponent<Piece>().SetCreator(GetPlayerID());
        return true;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_prefabs.AddRange(Prefabs.Build());
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null) ZDOMan.instance.DestroyZDO(view.GetZDO());
        UnityEngine.Object.Destroy(go);
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly Dictionary<GlobalKeys, float> m_globalKeys = new Dictionary<GlobalKeys, float>();

    public readonly record struct SectorIndex(int x, int y);

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Zone edges fall on multiples of 64 here, so x = 40 gives zone 0. The game adds 32 before
    /// dividing, so its zones are centred on multiples of 64 and x = 40 falls in zone 1.
    /// </summary>
    public static SectorIndex GetZone(Vector3 point) => new SectorIndex((int)Mathf.Floor(point.x / 64f), (int)Mathf.Floor(point.z / 64f));

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.ContainsKey(key);
    public bool GetGlobalKey(GlobalKeys key, out float value) => m_globalKeys.TryGetValue(key, out value);
    public void SetGlobalKey(GlobalKeys key, float value = 0f) => m_globalKeys[key] = value;
    public void RemoveGlobalKey(GlobalKeys key) => m_globalKeys.Remove(key);
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    // The name of the boss fight going on, null when there is none.
    public string m_bossEvent;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public string GetBossEvent() => m_bossEvent;
}

public static class Utils
{
    private static readonly Random s_random = new Random();

    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? name : name.Substring(0, clone);
    }

    public static long GenerateUID() => s_random.NextInt64(1, long.MaxValue);
    public static float DistanceXZ(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, 0f, a.z - b.z).magnitude;
}

public static class StringExtensionMethods
{
    // The same text gives the same number in every process.
    public static int GetStableHashCode(this string str)
    {
        // This is a single running hash (start 5381, times 33, xor each character). The game's own
        // version interleaves two such hashes over alternate characters and combines them, so
        // these values match only other values made by this stub.
        unchecked
        {
            int hash = 5381;
            foreach (char c in str) hash = (hash * 33) ^ c;
            return hash;
        }
    }
}
