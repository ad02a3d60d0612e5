// Stand-in for Unity's rendering side: particle systems with their modules and gradients,
// lights, renderers with per-renderer material copies, materials with named colours, textures,
// sprites, the host-set graphics device and key codes. Nothing is drawn: each keeps what is set.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Metal = 16, Vulkan = 21 }
}

namespace UnityEngine
{
    public static class SystemInfo
    {
        // Set by the host: Null stands for a dedicated server without a graphics device.
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Null;
    }

    public enum KeyCode
    {
        None = 0, Return = 13, Escape = 27, Space = 32,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> m_colors;

        public Material(string name, params (string property, Color color)[] colors)
        {
            this.name = name;
            m_colors = colors.ToDictionary(c => c.property, c => c.color);
        }

        public Material(Material source)
        {
            name = source.name;
            m_colors = new Dictionary<string, Color>(source.m_colors);
        }

        public bool HasProperty(string name) => m_colors.ContainsKey(name);
        public Color GetColor(string name) => m_colors.TryGetValue(name, out Color color) ? color : Color.black;
        public void SetColor(string name, Color value) => m_colors[name] = value;
    }

    public class Renderer : Component
    {
        private Material[] m_materials = Array.Empty<Material>();
        private bool m_ownCopies;

        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = (Material[])value.Clone(); }

        // The first read gives this renderer its own copies, as Unity does.
        public Material[] materials
        {
            get
            {
                if (!m_ownCopies)
                {
                    m_materials = m_materials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
                    m_ownCopies = true;
                }
                return (Material[])m_materials.Clone();
            }
        }
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public class Texture2D : Object
    {
        private Color32[] m_pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color32[width * height];
        }

        public int width { get; }
        public int height { get; }
        public void SetPixels32(Color32[] colors) => m_pixels = (Color32[])colors.Clone();
        /// <summary>
        /// The body is empty here. In Unity, Apply uploads the pixels set so far to the graphics
        /// card.
        /// </summary>
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, name = texture.name };
    }

    public enum GradientMode { Blend, Fixed }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        private GradientColorKey[] m_colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] m_alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; }
        // Like Unity, the keys are handed out and taken in as copies.
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_colorKeys.Clone(); set => m_colorKeys = (GradientColorKey[])value.Clone(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_alphaKeys.Clone(); set => m_alphaKeys = (GradientAlphaKey[])value.Clone(); }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCustomData { Custom1, Custom2 }
    public enum ParticleSystemCustomDataMode { Disabled, Vector, Color }

    public class ParticleSystem : Component
    {
        private MinMaxGradient m_startColor = new MinMaxGradient(Color.white), m_lifetimeColor = new MinMaxGradient(Color.white);
        private MinMaxGradient m_custom1, m_custom2;
        private ParticleSystemCustomDataMode m_custom1Mode, m_custom2Mode;
        private bool m_lifetimeEnabled, m_customEnabled;

        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public CustomDataModule customData => new CustomDataModule(this);

        public struct MainModule
        {
            private readonly ParticleSystem m_system;
            internal MainModule(ParticleSystem system) { m_system = system; }
            public MinMaxGradient startColor { get => m_system.m_startColor; set => m_system.m_startColor = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_system;
            internal ColorOverLifetimeModule(ParticleSystem system) { m_system = system; }
            public bool enabled { get => m_system.m_lifetimeEnabled; set => m_system.m_lifetimeEnabled = value; }
            public MinMaxGradient color { get => m_system.m_lifetimeColor; set => m_system.m_lifetimeColor = value; }
        }

        public struct CustomDataModule
        {
            private readonly ParticleSystem m_system;
            internal CustomDataModule(ParticleSystem system) { m_system = system; }
            public bool enabled { get => m_system.m_customEnabled; set => m_system.m_customEnabled = value; }

            public ParticleSystemCustomDataMode GetMode(ParticleSystemCustomData stream) => stream == ParticleSystemCustomData.Custom1 ? m_system.m_custom1Mode : m_system.m_custom2Mode;

            public void SetMode(ParticleSystemCustomData stream, ParticleSystemCustomDataMode mode)
            {
                if (stream == ParticleSystemCustomData.Custom1) m_system.m_custom1Mode = mode;
                else m_system.m_custom2Mode = mode;
            }

            public MinMaxGradient GetColor(ParticleSystemCustomData stream) => stream == ParticleSystemCustomData.Custom1 ? m_system.m_custom1 : m_system.m_custom2;

            public void SetColor(ParticleSystemCustomData stream, MinMaxGradient gradient)
            {
                if (stream == ParticleSystemCustomData.Custom1) m_system.m_custom1 = gradient;
                else m_system.m_custom2 = gradient;
            }
        }

        // One colour, two colours, one gradient or two gradients, as Unity's curve holds them.
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
        }
    }
}
