// Stand-in for UnityEngine particles: modules are classes held by the system, emitted particles are kept.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys = { new(Color.white, 0), new(Color.white, 1) };
        public GradientAlphaKey[] alphaKeys = { new(1, 0), new(1, 1) };
        public void SetKeys(GradientColorKey[] colors, GradientAlphaKey[] alphas) { colorKeys = colors; alphaKeys = alphas; }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public Material trailMaterial;
        public float maxParticleSize = 0.5f;
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constant, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { this.constant = constant; curveMultiplier = 0; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constant = 0; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new(gradient);
        }

        public struct EmitParams
        {
            public Vector3 position, velocity;
            public Color startColor;
            public float startSize, startLifetime;
        }

        public class MainModule
        {
            public bool loop = true, playOnAwake = true;
            public ParticleSystemSimulationSpace simulationSpace;
            public int maxParticles = 1000;
            public MinMaxCurve startLifetime = 5f, startSize = 1f, startSpeed = 5f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
        }

        public class EmissionModule
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f;
        }

        public class ShapeModule
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public Vector3 scale = Vector3.one;
        }

        public class SizeOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve size = 1f;
        }

        public class ColorOverLifetimeModule
        {
            public bool enabled;
            public MinMaxGradient color = Color.white;
        }

        public class TrailModule
        {
            public bool enabled, dieWithParticles = true;
            public float ratio = 1f, minVertexDistance = 0.2f;
            public MinMaxCurve lifetime = 1f;
        }

        public MainModule main { get; } = new();
        public EmissionModule emission { get; } = new();
        public ShapeModule shape { get; } = new();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new();
        public TrailModule trails { get; } = new();
        public List<EmitParams> Emitted { get; } = new();
        public bool isPlaying { get; private set; }

        /// <summary>
        /// Play only sets isPlaying here. Nothing is simulated and nothing is emitted over time,
        /// whereas Unity starts the system's emission and simulation.
        /// </summary>
        public void Play() => isPlaying = true;

        /// <summary>
        /// Each call appends count copies of emitParams to Emitted and nothing more. Unity instead
        /// spawns live particles into the running simulation.
        /// </summary>
        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count; i++) Emitted.Add(emitParams);
        }
    }
}
