// Stand-in for the game's building pieces and portals: pieces with a creator, wear and tear
// (health, damage, removal), portals named by their "tag" and paired by it, the portal trigger,
// the text input used for renaming, and terrain changes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public bool m_primaryTarget, m_randomTarget, m_targetNonPlayerBuilt;
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("creator", uid);
    }
}

public class HitData
{
    public float m_damage;
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public Action m_onDestroyed;
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public float GetHealth() => m_nview.GetZDO().GetFloat("health", m_health);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview.IsValid()) ApplyDamage(hit.m_damage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool ApplyDamage(float damage)
    {
        float health = GetHealth() - damage;
        m_nview.GetZDO().Set("health", health);
        if (health <= 0f) Destroy();
        return true;
    }

    /// <summary>
    /// The blockDrop argument is ignored and no resources are dropped; the game's WearNTear.Remove
    /// drops the piece's build resources unless blockDrop is set.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Remove(bool blockDrop = false)
    {
        if (m_nview.IsValid()) Destroy();
    }

    private void Destroy()
    {
        m_onDestroyed?.Invoke();
        ZNetScene.instance.Destroy(gameObject);
    }
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class TeleportWorld : MonoBehaviour, TextReceiver
{
    public float m_exitDistance = 1f;
    public bool m_allowAllItems;
    public Color m_colorTargetfound = new Color(1f, 1f, 1f);
    public GameObject m_target_found;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null) enabled = false;
    }

    // The target-found effect shows only while a target is found.
    private void Update()
    {
        if (m_target_found != null) m_target_found.SetActive(TargetFound());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string status = HaveTarget() ? "$piece_portal_connected" : "$piece_portal_unconnected";
        return Localization.instance.Localize("$piece_portal $piece_portal_tag:\"" + GetText() + "\"  [" + status + "]\n[<color=yellow><b>$KEY_Use</b></color>] $piece_portal_settag");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold) return false;
        TextInput.instance.RequestText(this, "$piece_portal_tag", 10);
        return true;
    }

    public string GetText() => m_nview.IsValid() ? m_nview.GetZDO().GetString("tag", "") : "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetText(string text)
    {
        if (m_nview.IsValid()) m_nview.GetZDO().Set("tag", text);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveTarget() => m_nview.IsValid() && !m_nview.GetZDO().GetConnection().IsNone();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TargetFound() => HaveTarget() && ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnection()) != null;

    public void Teleport(Player player)
    {
        if (!TargetFound()) return;
        if (!m_allowAllItems && !player.IsTeleportable())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return;
        }
        ZDO target = ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnection());
        Quaternion rotation = target.GetRotation();
        player.TeleportTo(target.GetPosition() + rotation * Vector3.forward * m_exitDistance + Vector3.up, rotation, true);
        Game.instance.IncrementPlayerStat(PlayerStatType.PortalsUsed);
    }
}

public class TeleportWorldTrigger : MonoBehaviour
{
    private TeleportWorld m_teleportWorld;

    private void Awake() { m_teleportWorld = GetComponentInParent<TeleportWorld>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider colliderIn)
    {
        Player player = colliderIn.GetComponentInParent<Player>();
        if (player == null || Player.m_localPlayer != player) return;
        m_teleportWorld.Teleport(player);
    }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    private TextReceiver m_queuedSign;
    private int m_charLimit;
    private bool m_visible;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>
    /// The topic is only accepted, and no dialog is shown; the game's TextInput opens a text field
    /// with the topic as its label.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_charLimit = charLimit;
        m_visible = true;
    }

    // The player typed text and pressed enter: the field holds at most the limit.
    public void OnEnter(string text)
    {
        if (!m_visible) return;
        m_visible = false;
        m_queuedSign.SetText(text.Length > m_charLimit ? text.Substring(0, m_charLimit) : text);
    }
}

public class TerrainOp : MonoBehaviour
{
    public float m_levelOffset = 1f;
}

// Height changes by whole metre cell.
public class TerrainComp : MonoBehaviour
{
    private readonly Dictionary<(int, int), float> m_levelDelta = new Dictionary<(int, int), float>();

    private static (int, int) Cell(Vector3 point) => ((int)Mathf.Floor(point.x), (int)Mathf.Floor(point.z));

    public float GetLevelDelta(Vector3 point) => m_levelDelta.TryGetValue(Cell(point), out float delta) ? delta : 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyOperation(TerrainOp modifier)
    {
        (int, int) cell = Cell(modifier.transform.position);
        m_levelDelta[cell] = GetLevelDelta(modifier.transform.position) + modifier.m_levelOffset;
    }
}
