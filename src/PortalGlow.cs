/*
 * Tints the lights, particle effects, glowing materials and frame colour of managed portals with
 * the colour configured for the portal's mode, on clients that have a graphics device. The Awake
 * postfix adds at most one PortalGlow per portal. It removes the component again when Setup finds
 * nothing to tint. Setup records the original colour of everything under the found-target object
 * and the TELEPORT child. Start then runs a loop that calls Refresh every half second, and Refresh
 * calls Apply only on its first pass or when the mode or its colour text has changed. Apply always
 * rebuilds each output from its recorded original, so repeated tints never compound, and OnDestroy
 * destroys the material copies Setup took.
 */
#nullable enable
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace VikingsPortals;

// Tints a managed portal's lights, particles and glowing materials with the
// colour configured for its mode. The mode is checked every half second and
// the tint is applied again whenever the mode or its colour changes.
[HarmonyPatch(typeof(TeleportWorld), "Awake")]
internal static class TeleportWorld_Awake_Glow
{
    /// <summary>
    /// ___m_nview is the portal's private m_nview field, passed in by Harmony's triple-underscore
    /// naming. The guards below run in order, and any failure leaves the portal without a
    /// PortalGlow.
    /// </summary>
    private static void Postfix(TeleportWorld __instance, ZNetView ___m_nview)
    {
        if (ZNetView.m_forceDisableInit)
        {
            return;
        }

        // Without a graphics device, as on a dedicated server, there is
        // nothing to tint.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
        {
            return;
        }

        ZNetView nview = ___m_nview;
        // Refresh reads the portal's mode from this ZDO, so a portal without one has nothing to
        // follow.
        if (nview == null || nview.GetZDO() == null)
        {
            return;
        }

        if (!PortalRecord.IsManaged(__instance))
        {
            return;
        }

        // Keeps a single component per portal, so no second loop records colours and runs
        // alongside the first.
        if (__instance.GetComponent<PortalGlow>() != null)
        {
            return;
        }

        PortalGlow portalGlow = __instance.gameObject.AddComponent<PortalGlow>();
        if (!portalGlow.Setup(__instance, nview))
        {
            Object.Destroy(portalGlow);
        }
    }
}

internal class PortalGlow : MonoBehaviour
{
    // Colour properties a material may carry its tint in; a material that
    // has none of them is left alone.
    private static readonly string[] ColorProperties = { "_EmissionColor", "_Color", "_TintColor" };

    private const float RefreshInterval = 0.5f;

    /// <summary>
    /// One WaitForSeconds instance is shared by every component and every loop pass, so waiting
    /// allocates nothing new.
    /// </summary>
    private static readonly WaitForSeconds RefreshWait = new WaitForSeconds(RefreshInterval);

    /// <summary>
    /// Tintable compares against this name to let emission colours skip the saturation test.
    /// </summary>
    private const string EmissionProperty = "_EmissionColor";

    // Peak channel below which a particle colour counts as switched off and
    // is left alone.
    private const float NearBlackLimit = 0.15f;

    // How saturated a colour has to be, as a fraction of its peak channel,
    // to be tinted rather than kept. Emission colours are always tinted.
    private const float SaturationLimit = 0.25f;

    /// <summary>
    /// The three lists are filled once by Setup and read by every Apply. Each entry keeps the
    /// colour it had before any tint.
    /// </summary>
    private readonly List<ParticleEntry> _particles = new List<ParticleEntry>();

    private readonly List<LightEntry> _lights = new List<LightEntry>();

    private readonly List<EmissionEntry> _emissions = new List<EmissionEntry>();

    /// <summary>
    /// Material copies this component made through renderer.materials, which OnDestroy destroys.
    /// </summary>
    private readonly HashSet<Material> _instanced = new HashSet<Material>();

    private ZNetView? _nview;

    private TeleportWorld? _portal;

    /// <summary>
    /// Peak channel of the frame's found-target colour at setup, or 0 when the frame colour is
    /// never rewritten. Example: an original of (0.2, 0.8, 1.5) gives 1.5, and red (1, 0, 0) is
    /// then applied as (1.5, 0, 0, 1).
    /// </summary>
    private float _frameIntensity;

    private string _lastColor = "";

    /// <summary>
    /// Forces the first Refresh to apply even when the mode equals the default value of _lastMode
    /// and the colour text is empty.
    /// </summary>
    private bool _applied;

    private PortalMode _lastMode;

    /// <summary>
    /// Any mode not listed here, Public included, uses the public glow entry.
    /// </summary>
    private static ConfigEntry<string> ColorEntry(PortalMode mode)
    {
        return mode switch
        {
            PortalMode.Private => VikingsPortalsPlugin.GlowPrivate,
            PortalMode.Group => VikingsPortalsPlugin.GlowGroup,
            PortalMode.Guild => VikingsPortalsPlugin.GlowGuild,
            PortalMode.Admin => VikingsPortalsPlugin.GlowAdmin,
            _ => VikingsPortalsPlugin.GlowPublic,
        };
    }

    // Collects what the tint acts on. Returns false when there is nothing
    // to tint at all, so the portal keeps no component and no coroutine.
    public bool Setup(TeleportWorld portal, ZNetView nview)
    {
        _nview = nview;
        _portal = portal;
        // Read before any Apply, because Apply overwrites m_colorTargetfound with the tinted
        // value.
        _frameIntensity = MaxChannel(portal.m_colorTargetfound);
        List<Transform> roots = new List<Transform>();
        if (portal.m_target_found != null)
        {
            roots.Add(portal.m_target_found.transform);
        }

        Transform teleport = portal.transform.Find("TELEPORT");
        if (teleport != null)
        {
            roots.Add(teleport);
        }

        // The found-target object may sit under TELEPORT, so the same component can be reached
        // from both roots. These sets record it only once.
        HashSet<ParticleSystem> seenParticles = new HashSet<ParticleSystem>();
        HashSet<Light> seenLights = new HashSet<Light>();
        HashSet<Renderer> seenRenderers = new HashSet<Renderer>();
        foreach (Transform root in roots)
        {
            // Passing true includes inactive children, so effects that are hidden at setup are
            // already tinted when they turn on.
            foreach (ParticleSystem system in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (!seenParticles.Add(system))
                {
                    continue;
                }

                ParticleSystem.MinMaxGradient startColor = system.main.startColor;
                if (IsNearBlack(startColor))
                {
                    continue;
                }

                ParticleSystem.CustomDataModule customData = system.customData;
                // Custom data counts only when the module is enabled and the channel is in Color
                // mode. Otherwise the flag stays false and the stored gradient is a default that
                // is never used.
                bool hasCustom1 = customData.enabled && customData.GetMode(ParticleSystemCustomData.Custom1) == ParticleSystemCustomDataMode.Color;
                bool hasCustom2 = customData.enabled && customData.GetMode(ParticleSystemCustomData.Custom2) == ParticleSystemCustomDataMode.Color;
                // The lifetime gradient is stored even when its module is disabled. Apply checks
                // whether it is enabled each time it runs.
                _particles.Add(new ParticleEntry
                {
                    System = system,
                    Original = startColor,
                    Lifetime = system.colorOverLifetime.color,
                    Custom1 = (hasCustom1 ? customData.GetColor(ParticleSystemCustomData.Custom1) : default(ParticleSystem.MinMaxGradient)),
                    Custom2 = (hasCustom2 ? customData.GetColor(ParticleSystemCustomData.Custom2) : default(ParticleSystem.MinMaxGradient)),
                    HasCustom1 = hasCustom1,
                    HasCustom2 = hasCustom2
                });
            }

            foreach (Light light in root.GetComponentsInChildren<Light>(true))
            {
                if (seenLights.Add(light))
                {
                    _lights.Add(new LightEntry
                    {
                        Light = light,
                        Original = light.color
                    });
                }
            }

            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (seenRenderers.Add(renderer))
                {
                    CollectEmission(renderer);
                }
            }
        }
        return _frameIntensity > 0f || _particles.Count > 0 || _lights.Count > 0 || _emissions.Count > 0;
    }

    // When any of the renderer's shared materials has a tintable colour,
    // takes the renderer's own material copies and records every tintable
    // colour on them.
    private void CollectEmission(Renderer renderer)
    {
        // The first pass looks only at shared materials, so a renderer with nothing tintable is
        // never given its own copies.
        bool tintable = false;
        foreach (Material shared in renderer.sharedMaterials)
        {
            if (shared == null)
            {
                continue;
            }

            foreach (string property in ColorProperties)
            {
                if (Tintable(shared, property))
                {
                    tintable = true;
                }
            }
        }

        if (!tintable)
        {
            return;
        }

        // Reading materials gives this renderer its own copies, so the tint does not spread to
        // other objects that share the asset.
        foreach (Material material in renderer.materials)
        {
            if (material == null)
            {
                continue;
            }

            _instanced.Add(material);
            // One material can add several entries, one for each tintable property, each with that
            // property's own peak as its intensity.
            foreach (string property in ColorProperties)
            {
                if (Tintable(material, property))
                {
                    Color color = material.GetColor(property);
                    _emissions.Add(new EmissionEntry
                    {
                        Material = material,
                        Property = property,
                        Original = color,
                        Intensity = MaxChannel(color)
                    });
                }
            }
        }
    }

    private static bool Tintable(Material material, string property)
    {
        if (!material.HasProperty(property))
        {
            return false;
        }

        Color color = material.GetColor(property);
        float peak = MaxChannel(color);
        // A black colour has no hue to carry the tint, and this check also keeps the division
        // below from using a zero peak.
        if (peak <= 0f)
        {
            return false;
        }

        if (property == EmissionProperty)
        {
            return true;
        }

        float low = Mathf.Min(color.r, Mathf.Min(color.g, color.b));
        // Example: (1, 0.9, 0.8) gives (1 − 0.8) / 1 = 0.2, which is not above 0.25, so it is
        // kept. (1, 0.5, 0.2) gives 0.8, so it is tinted.
        return (peak - low) / peak > SaturationLimit;
    }

    private void Start()
    {
        StartCoroutine(RefreshLoop());
    }

    private IEnumerator RefreshLoop()
    {
        while (true)
        {
            // Refresh runs before the first wait, so the tint appears without a half-second delay.
            Refresh();
            yield return RefreshWait;
        }
    }

    private void Refresh()
    {
        // An invalid view only skips this pass, and the loop tries again after the next wait.
        if (_nview == null || !_nview.IsValid())
        {
            return;
        }

        ZDO zdo = _nview.GetZDO();
        if (zdo == null)
        {
            return;
        }

        PortalMode mode = PortalRecord.Facts(zdo).Mode;
        // A null config value is treated as empty text, so the comparison with _lastColor stays
        // well defined.
        string colorText = ColorEntry(mode).Value ?? "";
        if (!_applied || mode != _lastMode || colorText != _lastColor)
        {
            _applied = true;
            _lastMode = mode;
            _lastColor = colorText;
            // The state is recorded before Apply, so the next pass compares against this mode and
            // text.
            Apply(ModeColors.Parse(colorText, ModeColors.Default(mode)));
        }
    }

    // Sets every collected output to the chosen colour, each at its own
    // original intensity.
    private void Apply(Color color)
    {
        if (_portal != null && _frameIntensity > 0f)
        {
            // The frame keeps its original brightness and gets full alpha.
            _portal.m_colorTargetfound = new Color(color.r * _frameIntensity, color.g * _frameIntensity, color.b * _frameIntensity, 1f);
        }

        foreach (ParticleEntry particle in _particles)
        {
            if (particle.System == null)
            {
                continue;
            }

            ParticleSystem.MainModule main = particle.System.main;
            // The start colour is always replaced outright. Systems whose start colour was near
            // black were already dropped in Setup.
            main.startColor = Tint(particle.Original, color);
            ParticleSystem.ColorOverLifetimeModule colorOverLifetime = particle.System.colorOverLifetime;
            if (colorOverLifetime.enabled)
            {
                // Lifetime and custom colours go through TintKeep, so white, grey and faint keys
                // stay as they were.
                colorOverLifetime.color = TintKeep(particle.Lifetime, color);
            }

            ParticleSystem.CustomDataModule customData = particle.System.customData;
            if (particle.HasCustom1)
            {
                customData.SetColor(ParticleSystemCustomData.Custom1, TintKeep(particle.Custom1, color));
            }

            if (particle.HasCustom2)
            {
                customData.SetColor(ParticleSystemCustomData.Custom2, TintKeep(particle.Custom2, color));
            }
        }

        foreach (LightEntry light in _lights)
        {
            if (light.Light != null)
            {
                // Only the colour changes, so the light's own intensity setting is untouched and
                // its original alpha is kept.
                light.Light.color = new Color(color.r, color.g, color.b, light.Original.a);
            }
        }

        foreach (EmissionEntry emission in _emissions)
        {
            if (emission.Material != null)
            {
                // Example: an emission of (0, 2, 4) has intensity 4, so the colour (1, 0.5, 0) is
                // written as (4, 2, 0) with the original alpha.
                emission.Material.SetColor(emission.Property, new Color(color.r * emission.Intensity, color.g * emission.Intensity, color.b * emission.Intensity, emission.Original.a));
            }
        }
    }

    // Replaces the colour outright, keeping the source's alpha and its
    // gradient mode.
    private static ParticleSystem.MinMaxGradient Tint(ParticleSystem.MinMaxGradient original, Color color)
    {
        // For RandomColor the single-gradient constructor would leave the mode as Gradient, so the
        // mode is set back afterwards.
        return original.mode switch
        {
            ParticleSystemGradientMode.TwoColors => new ParticleSystem.MinMaxGradient(WithAlpha(color, original.colorMin.a), WithAlpha(color, original.colorMax.a)),
            ParticleSystemGradientMode.Gradient => new ParticleSystem.MinMaxGradient(TintGradient(original.gradient, color)),
            ParticleSystemGradientMode.TwoGradients => new ParticleSystem.MinMaxGradient(TintGradient(original.gradientMin, color), TintGradient(original.gradientMax, color)),
            ParticleSystemGradientMode.RandomColor => new ParticleSystem.MinMaxGradient(TintGradient(original.gradient, color))
            {
                mode = ParticleSystemGradientMode.RandomColor
            },
            _ => new ParticleSystem.MinMaxGradient(WithAlpha(color, original.color.a)),
        };
    }

    // Tints only the saturated colours, each at its own intensity.
    private static ParticleSystem.MinMaxGradient TintKeep(ParticleSystem.MinMaxGradient original, Color color)
    {
        return original.mode switch
        {
            ParticleSystemGradientMode.TwoColors => new ParticleSystem.MinMaxGradient(KeepIntensity(original.colorMin, color), KeepIntensity(original.colorMax, color)),
            ParticleSystemGradientMode.Gradient => new ParticleSystem.MinMaxGradient(KeepGradient(original.gradient, color)),
            ParticleSystemGradientMode.TwoGradients => new ParticleSystem.MinMaxGradient(KeepGradient(original.gradientMin, color), KeepGradient(original.gradientMax, color)),
            ParticleSystemGradientMode.RandomColor => new ParticleSystem.MinMaxGradient(KeepGradient(original.gradient, color))
            {
                mode = ParticleSystemGradientMode.RandomColor
            },
            _ => new ParticleSystem.MinMaxGradient(KeepIntensity(original.color, color)),
        };
    }

    // The original gradient with every colour key passed through
    // KeepIntensity; alpha keys and mode are kept.
    private static Gradient KeepGradient(Gradient original, Color color)
    {
        // A missing gradient becomes a new default Gradient instead of null.
        if (original == null)
        {
            return new Gradient();
        }

        // The colorKeys array is a copy, so the edited keys only take effect through SetKeys
        // below.
        GradientColorKey[] colorKeys = original.colorKeys;
        for (int i = 0; i < colorKeys.Length; i++)
        {
            GradientColorKey key = colorKeys[i];
            key.color = KeepIntensity(key.color, color);
            colorKeys[i] = key;
        }

        Gradient gradient = new Gradient
        {
            mode = original.mode
        };
        gradient.SetKeys(colorKeys, original.alphaKeys);
        return gradient;
    }

    // The chosen colour at the original's peak brightness, for a colour that
    // is saturated enough; black, white and faint colours are kept.
    private static Color KeepIntensity(Color original, Color color)
    {
        float peak = MaxChannel(original);
        if (peak <= 0f)
        {
            return original;
        }

        float low = Mathf.Min(original.r, Mathf.Min(original.g, original.b));
        // Uses the same saturation limit as Tintable.
        if ((peak - low) / peak <= SaturationLimit)
        {
            return original;
        }

        // Example: an original of (0.2, 0.6, 1.0, 0.5) has peak 1.0 and low 0.2, and 0.8 is above
        // 0.25. With a chosen colour of (1, 0.5, 0) the result is (1, 0.5, 0, 0.5).
        return new Color(color.r * peak, color.g * peak, color.b * peak, original.a);
    }

    // A plain ramp of the colour keeping the source's own alpha keys, for
    // systems whose colour was a gradient.
    private static Gradient TintGradient(Gradient? original, Color color)
    {
        Gradient gradient = new Gradient();
        // With no source gradient, the ramp is fully opaque from start to end.
        GradientAlphaKey[] alphaKeys = original != null ? original.alphaKeys : new[]
        {
            new GradientAlphaKey(1f, 0f),
            new GradientAlphaKey(1f, 1f)
        };
        // The colour keys are opaque, so transparency comes only from the alpha keys.
        Color opaque = new Color(color.r, color.g, color.b, 1f);
        gradient.SetKeys(new[]
        {
            new GradientColorKey(opaque, 0f),
            new GradientColorKey(opaque, 1f)
        }, alphaKeys);
        if (original != null)
        {
            gradient.mode = original.mode;
        }

        return gradient;
    }

    private static Color WithAlpha(Color color, float alpha)
    {
        return new Color(color.r, color.g, color.b, alpha);
    }

    // A particle colour with no key reaching NearBlackLimit is taken as
    // switched off and left alone.
    private static bool IsNearBlack(ParticleSystem.MinMaxGradient original)
    {
        switch (original.mode)
        {
            case ParticleSystemGradientMode.TwoColors:
                // Both ends have to be dark. Example: a peak of 0.1 is below 0.15, but one end at
                // 0.2 keeps the system.
                return MaxChannel(original.colorMin) < NearBlackLimit && MaxChannel(original.colorMax) < NearBlackLimit;
            case ParticleSystemGradientMode.Gradient:
            case ParticleSystemGradientMode.RandomColor:
                // RandomColor stores its colours in the gradient field, so it is checked the same
                // way as Gradient.
                return GradientNearBlack(original.gradient);
            case ParticleSystemGradientMode.TwoGradients:
                return GradientNearBlack(original.gradientMin) && GradientNearBlack(original.gradientMax);
            default:
                return MaxChannel(original.color) < NearBlackLimit;
        }
    }

    private static bool GradientNearBlack(Gradient? gradient)
    {
        // A missing gradient is not treated as dark, so the system is still collected.
        if (gradient == null)
        {
            return false;
        }

        GradientColorKey[] colorKeys = gradient.colorKeys;
        for (int i = 0; i < colorKeys.Length; i++)
        {
            if (MaxChannel(colorKeys[i].color) >= NearBlackLimit)
            {
                return false;
            }
        }

        return true;
    }

    private static float MaxChannel(Color color)
    {
        return Mathf.Max(color.r, Mathf.Max(color.g, color.b));
    }

    private void OnDestroy()
    {
        // Only the copies this component made are destroyed; the shared assets are left alone.
        foreach (Material material in _instanced)
        {
            if (material != null)
            {
                Object.Destroy(material);
            }
        }

        _instanced.Clear();
    }

    /// <summary>
    /// Originals are captured once at setup, so every Apply starts from the untinted colours.
    /// </summary>
    private sealed class ParticleEntry
    {
        public ParticleSystem.MinMaxGradient Original;

        public ParticleSystem.MinMaxGradient Lifetime;

        public ParticleSystem.MinMaxGradient Custom1;

        public ParticleSystem.MinMaxGradient Custom2;

        public bool HasCustom1;

        public bool HasCustom2;

        public ParticleSystem System = null!;
    }

    private sealed class LightEntry
    {
        public Color Original;

        public Light Light = null!;
    }

    private sealed class EmissionEntry
    {
        public Color Original;

        /// <summary>
        /// Peak channel of Original, used by Apply to scale the chosen colour back to that
        /// brightness.
        /// </summary>
        public float Intensity;

        public Material Material = null!;

        public string Property = "";
    }
}
