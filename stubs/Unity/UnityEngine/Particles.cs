// Stands in for Unity's particle systems: modules hold what is set; Emit only counts particles.
namespace UnityEngine
{
    /// <summary>
    /// Holds particle system settings as plain module objects that keep whatever is set, and tracks
    /// only a count of emitted particles, capped by main.maxParticles; nothing is simulated or
    /// drawn.
    /// </summary>
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemRenderMode { Billboard, Stretch }
    public enum ParticleSystemShapeType { Box = 5 }
    public enum ParticleSystemCullingMode { AlwaysSimulate = 3 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            internal float constantMin, constantMax, curveMultiplier;
            internal AnimationCurve curve;
            public MinMaxCurve(float constant) { constantMin = constantMax = curveMultiplier = constant; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            internal Color color;
            internal Gradient gradient;
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public Color startColor { get; set; }
            public float rotation { get; set; }
        }

        public sealed class MainModule
        {
            public bool loop { get; set; } = true;
            public bool playOnAwake { get; set; } = true;
            public float duration { get; set; } = 5f;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public ParticleSystemCullingMode cullingMode { get; set; }
            public int maxParticles { get; set; } = 1000;
            public MinMaxCurve gravityModifier { get; set; }
            public MinMaxCurve startRotation { get; set; }
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public MinMaxGradient startColor { get; set; } = Color.white;
        }

        public sealed class EmissionModule
        {
            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; } = 10f;
        }

        public sealed class ShapeModule
        {
            public bool enabled { get; set; } = true;
            public ParticleSystemShapeType shapeType { get; set; }
            public Vector3 position { get; set; }
            public Vector3 scale { get; set; } = Vector3.one;
        }

        public sealed class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; }
        }

        public sealed class SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; }
        }

        public sealed class RotationOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve z { get; set; }
        }

        public sealed class VelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
        }

        public sealed class LimitVelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve limit { get; set; }
            public float dampen { get; set; }
            public MinMaxCurve drag { get; set; }
            public bool multiplyDragByParticleSize { get; set; }
            public bool multiplyDragByParticleVelocity { get; set; }
        }

        public sealed class NoiseModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve strength { get; set; }
            public float frequency { get; set; }
            public MinMaxCurve scrollSpeed { get; set; }
        }

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public RotationOverLifetimeModule rotationOverLifetime { get; } = new RotationOverLifetimeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get; } = new LimitVelocityOverLifetimeModule();
        public NoiseModule noise { get; } = new NoiseModule();

        /// <summary>Particles emitted since the last clear, up to maxParticles.</summary>
        public int particleCount { get; private set; }

        /// <summary>
        /// Does nothing here; in Unity, Play starts the system emitting and simulating.
        /// </summary>
        public void Play() { }

        /// <summary>
        /// withChildren is ignored, and only StopEmittingAndClear resets the count; Unity also
        /// stops child systems when withChildren is true.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
        }

        public void Clear() => particleCount = 0;

        /// <summary>
        /// Everything in emitParams is ignored, and counted particles never expire, so
        /// particleCount falls only through Clear or Stop, unlike Unity, where particles die after
        /// their lifetime.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) => particleCount = Mathf.Min(main.maxParticles, particleCount + count);
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float cameraVelocityScale { get; set; }
    }
}
