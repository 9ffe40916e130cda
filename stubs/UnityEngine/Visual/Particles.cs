// Stand-in for UnityEngine's ParticleSystem, and its modules (the real engine can't be had here).
// No particle is simulated: module settings are stored on the system and read back; Play/Stop do nothing.
namespace UnityEngine
{
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, SingleSidedEdge = 12 }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float velocityScale, lengthScale = 2f;
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        /// <summary>
        /// Unity's MinMaxCurve records a mode saying whether it holds a constant, two constants or
        /// a curve; this stub keeps no mode and its constructors only fill different fields.
        /// MinMaxGradient below likewise has no mode.
        /// </summary>
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this() { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color color) : this() { colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public float time; public short count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }

        // Settings live on the system itself so a copied system keeps them; the modules are views onto it.
        float duration = 5f; bool loop = true, playOnAwake = true; int maxParticles = 1000;
        MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier = 0f, startRotation = 0f;
        MinMaxGradient startColor = Color.white;
        ParticleSystemSimulationSpace simulationSpace;
        bool emissionOn = true; MinMaxCurve rateOverTime = 10f; Burst[] bursts = new Burst[0];
        bool shapeOn = true; ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone; float shapeRadius = 1f, shapeThickness = 1f, shapeAngle = 25f;
        bool sizeOn; MinMaxCurve sizeCurve = 1f;
        bool colorOn; MinMaxGradient colorGrad = Color.white;
        bool rotationOn; MinMaxCurve rotationZ = 0f;
        bool limitOn; MinMaxCurve limitDrag = 0f;
        bool noiseOn; MinMaxCurve noiseStrength = 1f; float noiseFrequency = 0.5f;
        bool velocityOn; MinMaxCurve velOrbitalY = 0f; ParticleSystemSimulationSpace velSpace;
        /// <summary>
        /// Play and both Stop overloads do nothing in this stub, whereas in Unity they start and
        /// stop emission, so here the stored settings never turn into particles.
        /// </summary>
        public void Play() { }
        public void Stop() { }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);

        public struct MainModule
        {
            readonly ParticleSystem ps; internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public float duration { get => ps.duration; set => ps.duration = value; }
            public bool loop { get => ps.loop; set => ps.loop = value; }
            public bool playOnAwake { get => ps.playOnAwake; set => ps.playOnAwake = value; }
            public int maxParticles { get => ps.maxParticles; set => ps.maxParticles = value; }
            public MinMaxCurve startLifetime { get => ps.startLifetime; set => ps.startLifetime = value; }
            public MinMaxCurve startSpeed { get => ps.startSpeed; set => ps.startSpeed = value; }
            public MinMaxCurve startSize { get => ps.startSize; set => ps.startSize = value; }
            public MinMaxCurve gravityModifier { get => ps.gravityModifier; set => ps.gravityModifier = value; }
            public MinMaxCurve startRotation { get => ps.startRotation; set => ps.startRotation = value; }
            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.simulationSpace; set => ps.simulationSpace = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps; internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.emissionOn; set => ps.emissionOn = value; }
            public MinMaxCurve rateOverTime { get => ps.rateOverTime; set => ps.rateOverTime = value; }
            public void SetBursts(Burst[] bursts) { ps.bursts = (Burst[])bursts.Clone(); }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem ps; internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.shapeOn; set => ps.shapeOn = value; }
            public ParticleSystemShapeType shapeType { get => ps.shapeType; set => ps.shapeType = value; }
            public float radius { get => ps.shapeRadius; set => ps.shapeRadius = value; }
            public float radiusThickness { get => ps.shapeThickness; set => ps.shapeThickness = value; }
            public float angle { get => ps.shapeAngle; set => ps.shapeAngle = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem ps; internal SizeOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.sizeOn; set => ps.sizeOn = value; }
            public MinMaxCurve size { get => ps.sizeCurve; set => ps.sizeCurve = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps; internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.colorOn; set => ps.colorOn = value; }
            public MinMaxGradient color { get => ps.colorGrad; set => ps.colorGrad = value; }
        }

        public struct RotationOverLifetimeModule
        {
            readonly ParticleSystem ps; internal RotationOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.rotationOn; set => ps.rotationOn = value; }
            public MinMaxCurve z { get => ps.rotationZ; set => ps.rotationZ = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem ps; internal LimitVelocityOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.limitOn; set => ps.limitOn = value; }
            public MinMaxCurve drag { get => ps.limitDrag; set => ps.limitDrag = value; }
        }

        public struct NoiseModule
        {
            readonly ParticleSystem ps; internal NoiseModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.noiseOn; set => ps.noiseOn = value; }
            public MinMaxCurve strength { get => ps.noiseStrength; set => ps.noiseStrength = value; }
            public float frequency { get => ps.noiseFrequency; set => ps.noiseFrequency = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem ps; internal VelocityOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.velocityOn; set => ps.velocityOn = value; }
            public MinMaxCurve orbitalY { get => ps.velOrbitalY; set => ps.velOrbitalY = value; }
            public ParticleSystemSimulationSpace space { get => ps.velSpace; set => ps.velSpace = value; }
        }
    }
}
