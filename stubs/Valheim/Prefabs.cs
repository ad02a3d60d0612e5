// Stand-in for the game's prefab assets: the wooden and stone portals, one more portal of the
// kind other mods add, and a wall. They sit under an inactive holder, as assets outside the scene.
using UnityEngine;

internal static class Prefabs
{
    public static GameObject[] Build()
    {
        var holder = new GameObject("_prefabs");
        holder.SetActive(false);
        var wall = new GameObject("wood_wall");
        wall.transform.SetParent(holder.transform);
        wall.AddComponent<ZNetView>();
        wall.AddComponent<Piece>().m_name = "$piece_woodwall";
        wall.AddComponent<WearNTear>();
        return new[] { Portal("portal_wood", false, holder), Portal("portal_stone", true, holder), Portal("portal_mod", false, holder), wall };
    }

    /// <summary>
    /// The game's portal prefabs also carry meshes, colliders and further components; each portal
    /// here has only the parts built below.
    /// </summary>
    private static GameObject Portal(string name, bool allowAllItems, GameObject holder)
    {
        var root = new GameObject(name);
        root.transform.SetParent(holder.transform);
        root.AddComponent<ZNetView>();
        Piece piece = root.AddComponent<Piece>();
        piece.m_name = "$piece_portal";
        piece.m_primaryTarget = piece.m_randomTarget = piece.m_targetNonPlayerBuilt = true;
        root.AddComponent<WearNTear>().m_health = 400f;
        TeleportWorld portal = root.AddComponent<TeleportWorld>();
        portal.m_allowAllItems = allowAllItems;
        portal.m_colorTargetfound = new Color(2f, 1.2f, 0.4f);

        GameObject trigger = Child(root, "TELEPORT");
        trigger.AddComponent<Collider>().isTrigger = true;
        trigger.AddComponent<TeleportWorldTrigger>();

        // The target-found effect: saturated sparks, a near-black smoke, a light and the glowing
        // surface with an emissive and a grey material.
        GameObject found = Child(root, "_target_found");
        portal.m_target_found = found;
        var orange = new Color(1f, 0.5f, 0.1f);
        var sparkColors = new Gradient();
        sparkColors.SetKeys(new[] { new GradientColorKey(orange, 0f), new GradientColorKey(new Color(1f, 0.8f, 0.3f), 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        var fade = new Gradient();
        fade.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(0.8f, 0.3f, 0.1f), 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
        ParticleSystem sparks = Child(found, "sparks").AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = sparks.main;
        main.startColor = new ParticleSystem.MinMaxGradient(sparkColors);
        ParticleSystem.ColorOverLifetimeModule lifetime = sparks.colorOverLifetime;
        lifetime.enabled = true;
        lifetime.color = new ParticleSystem.MinMaxGradient(fade);
        ParticleSystem.CustomDataModule custom = sparks.customData;
        custom.enabled = true;
        custom.SetMode(ParticleSystemCustomData.Custom1, ParticleSystemCustomDataMode.Color);
        custom.SetColor(ParticleSystemCustomData.Custom1, new ParticleSystem.MinMaxGradient(orange));
        ParticleSystem smoke = Child(found, "smoke").AddComponent<ParticleSystem>();
        ParticleSystem.MainModule smokeMain = smoke.main;
        smokeMain.startColor = new ParticleSystem.MinMaxGradient(new Color(0.1f, 0.08f, 0.05f));
        Child(found, "light").AddComponent<Light>().color = orange;
        Child(found, "surface").AddComponent<Renderer>().sharedMaterials = new[]
        {
            new Material("portal_glow", ("_EmissionColor", new Color(2f, 1f, 0.2f)), ("_Color", Color.white)),
            new Material("portal_frame", ("_Color", new Color(0.5f, 0.5f, 0.5f)))
        };
        return root;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }
}
