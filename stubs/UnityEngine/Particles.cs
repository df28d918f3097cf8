/*
 * Stand-in for Unity's particle system: the main, emission and shape modules (classes, as
 * Il2CppInterop makes them), Play/Stop/Emit, and a particle count that the stand-in game steps
 * each frame: particles live startLifetime seconds, up to maxParticles, and a playing system with
 * emission on emits rateOverTime particles a second. Particles have no position; nothing is drawn.
 */
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    public sealed class ParticleSystem : Component
    {
        private readonly List<float> _ages = new();
        private readonly List<float> _lifetimes = new();
        private float _emitDebt;

        public MainModule main { get; } = new();
        public EmissionModule emission { get; } = new();
        public ShapeModule shape { get; } = new();
        public bool isPlaying { get; private set; } = true;
        public int particleCount => _ages.Count;

        public void Play() => isPlaying = true;

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            _emitDebt = 0f;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { _ages.Clear(); _lifetimes.Clear(); }
        }

        public void Emit(int count)
        {
            for (int i = 0; i < count && _ages.Count < main.maxParticles; i++)
            {
                _ages.Add(0f);
                _lifetimes.Add(main.startLifetime.constant);
            }
        }

        /// <summary>Ages and removes particles, then emits by rate while playing.</summary>
        internal void Step(float dt)
        {
            for (int i = _ages.Count - 1; i >= 0; i--)
            {
                _ages[i] += dt;
                if (_ages[i] >= _lifetimes[i]) { _ages.RemoveAt(i); _lifetimes.RemoveAt(i); }
            }
            if (!isPlaying || !emission.enabled) return;
            _emitDebt += emission.rateOverTime.constant * dt;
            int whole = (int)_emitDebt;
            _emitDebt -= whole;
            Emit(whole);
        }

        /// <summary>Steps every live particle system in an active object; called by the stand-in game once a frame.</summary>
        public static void StepAll(float dt)
        {
            foreach (var ps in Live.Values.OfType<ParticleSystem>().ToArray())
                if (ps.gameObject.activeInHierarchy) ps.Step(dt);
        }

        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new(color);
        }

        public sealed class MainModule
        {
            public bool loop { get; set; } = true;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public MinMaxGradient startColor { get; set; } = Color.white;
            public int maxParticles { get; set; } = 1000;
        }

        public sealed class EmissionModule
        {
            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; } = 10f;
        }

        public sealed class ShapeModule
        {
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float radius { get; set; } = 1f;
            public float angle { get; set; } = 25f;
        }
    }
}
