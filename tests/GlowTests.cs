/*
 * Checks that a placed portal recolours its target-found effect from its mode's colour, and that
 * some parts and the prefab keep their own colours. The light, the spark start and end colours,
 * the spark custom data and the emissive material follow the mode colour or a colour set in
 * config. The near-black smoke and the white and grey material colours stay as built, and
 * recolouring one portal leaves other portals and the prefab unchanged. With a Null graphics
 * device, the portal gets no PortalGlow at all. Turning GlowEnabled off hides the effect until
 * glow is turned back on.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace VikingsPortals.Tests
{
    public class GlowTests : WorldTest
    {
        private static readonly Color Orange = new Color(1f, 0.5f, 0.1f);

        /// <summary>
        /// Alpha is always reset to 1, since the three-argument Color constructor is used. For
        /// example, Scale(new Color(1, 0.5, 0.1), 2) is (2, 1, 0.2), which is also the emissive
        /// colour the prefab is built with.
        /// </summary>
        private static Color Scale(Color c, float k) => new Color(c.r * k, c.g * k, c.b * k);
        private static Transform Part(TeleportWorld p, string name) => p.m_target_found.transform.Find(name);
        private static Color LightOf(TeleportWorld p) => Part(p, "light").GetComponent<Light>().color;
        private static Material[] Mats(TeleportWorld p) => Part(p, "surface").GetComponent<Renderer>().sharedMaterials;
        private static ParticleSystem Ps(TeleportWorld p, string name) => Part(p, name).GetComponent<ParticleSystem>();

        private TeleportWorld PlaceLit(float x)
        {
            TeleportWorld p = Place(x, 5f);
            // One frame after placing passes before any colour is read, so every assert sees the
            // portal after its glow has been applied.
            Frame.Step();
            return p;
        }

        private static void SetMode(TeleportWorld p, PortalMode mode)
        {
            // The mode is written straight into the portal's ZDO as an int. The 0.6 seconds of
            // frames that follow are the time the test allows for the glow to pick up the change.
            Zdo(p).Set(PortalRecord.ModeKey, (int)mode);
            Steps(0.6f);
        }

        [Fact]
        public void NewPortal_TakesModeColour_FollowsModeAndConfigChanges()
        {
            TeleportWorld p = PlaceLit(5f);
            // A freshly placed portal is expected to be Private and to show Private's default
            // colour on every recoloured part.
            Color priv = ModeColors.Default(PortalMode.Private);
            Assert.Equal(priv, LightOf(p));
            Assert.Equal(priv, Ps(p, "sparks").main.startColor.gradient.colorKeys[0].color);
            // The emissive colour and m_colorTargetfound are both twice the mode colour, so the
            // surface still glows brighter than the light.
            Assert.Equal(Scale(priv, 2f), Mats(p)[0].GetColor("_EmissionColor"));
            Assert.Equal(Scale(priv, 2f), p.m_colorTargetfound);
            foreach (PortalMode mode in Enum.GetValues<PortalMode>())
            {
                SetMode(p, mode);
                Assert.Equal(ModeColors.Default(mode), LightOf(p));
            }
            // After the loop, p holds the last PortalMode value, and these asserts take that to be
            // Admin. A valid hex colour then replaces the default, so "#00FF00" gives a light of
            // (0, 1, 0) and an emissive of (0, 2, 0).
            Set(VikingsPortalsPlugin.GlowAdmin, "#00FF00");
            Steps(0.6f);
            Assert.Equal(new Color(0f, 1f, 0f), LightOf(p));
            Assert.Equal(new Color(0f, 2f, 0f), Mats(p)[0].GetColor("_EmissionColor"));
            // "#00FF0Z" is not valid hex, so the Admin default colour comes back rather than the
            // previous green.
            Set(VikingsPortalsPlugin.GlowAdmin, "#00FF0Z");
            Steps(0.6f);
            Assert.Equal(ModeColors.Default(PortalMode.Admin), LightOf(p));
        }

        [Fact]
        public void KeepsNearBlackGreyAndWhite_EachPortalOwnsItsMaterials()
        {
            // A second portal, b, stays Private, so its emissive colour shows that a's recolour
            // did not reach b's materials.
            TeleportWorld a = PlaceLit(5f), b = PlaceLit(10f);
            SetMode(a, PortalMode.Public);
            Color pub = ModeColors.Default(PortalMode.Public);
            ParticleSystem sparks = Ps(a, "sparks");
            GradientColorKey[] life = sparks.colorOverLifetime.color.gradient.colorKeys;
            Assert.Equal(Color.white, life[0].color);
            // The spark fade keeps its white start, while its end becomes the mode colour scaled
            // by 0.8.
            Assert.Equal(Scale(pub, 0.8f), life[1].color);
            Assert.Equal(pub, sparks.customData.GetColor(ParticleSystemCustomData.Custom1).color);
            Assert.Equal(new Color(0.1f, 0.08f, 0.05f), Ps(a, "smoke").main.startColor.color);
            Material[] mats = Mats(a);
            Assert.Equal(Scale(pub, 2f), mats[0].GetColor("_EmissionColor"));
            Assert.Equal(Color.white, mats[0].GetColor("_Color"));
            Assert.Equal(new Color(0.5f, 0.5f, 0.5f), mats[1].GetColor("_Color"));
            Assert.Equal(Scale(ModeColors.Default(PortalMode.Private), 2f), Mats(b)[0].GetColor("_EmissionColor"));
            // The prefab's material still holds (2, 1, 0.2), so recolouring worked on per-portal
            // copies and not on the prefab's material.
            TeleportWorld prefab = ZNetScene.instance.GetPrefab("portal_wood").GetComponent<TeleportWorld>();
            Assert.Equal(new Color(2f, 1f, 0.2f), Mats(prefab)[0].GetColor("_EmissionColor"));
        }

        [Fact]
        public void NullDeviceAddsNothing_GlowDisabledHidesTargetFound()
        {
            // The finally block puts the Vulkan device back even if placing throws, so later tests
            // are not left running on a Null device.
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
            TeleportWorld bare;
            try { bare = PlaceLit(5f); }
            finally { SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan; }
            Assert.Null(bare.GetComponent<PortalGlow>());
            // Without a PortalGlow, the light and the sparks keep the prefab's orange.
            Assert.Equal(Orange, LightOf(bare));
            Assert.Equal(Orange, Ps(bare, "sparks").main.startColor.gradient.colorKeys[0].color);

            TeleportWorld p = PlaceLit(10f);
            Assert.True(p.m_target_found.activeSelf);
            // With GlowEnabled off, the effect is hidden after one frame, and TargetFound reports
            // false. Turning glow back on shows the effect again after one more frame.
            Set(VikingsPortalsPlugin.GlowEnabled, false);
            Frame.Step();
            Assert.False(p.TargetFound());
            Assert.False(p.m_target_found.activeSelf);
            Set(VikingsPortalsPlugin.GlowEnabled, true);
            Frame.Step();
            Assert.True(p.m_target_found.activeSelf);
        }
    }
}
