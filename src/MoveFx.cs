/*
 * Builds visual effects entirely in code. Named textures are generated procedurally on first
 * request and cached. Materials wrap a texture in an additive or alpha-blended particle shader and
 * are cached per texture and blend mode. Every public helper that draws (pillars, particle
 * emitters, bursts, rings, beam lines) gets its material through Mat. Short-lived effects hang off
 * holder objects scheduled for destruction, and timed animations such as light fades and rings run
 * as coroutines on Plugin.Instance, which must exist before Flash or Ring is called.
 */
using BepInEx;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.Orbs;
using UnityEngine.Events;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using Object = UnityEngine.Object;
namespace PokeTrainer
{

    // ===========================================================================================
    // FX library – code-drawn VFX, no asset bundles.
    //   * additive sprite beams (LineRenderer)        * expanding rings
    //   * particle bursts, light flashes, shakes      * light pillars
    // ===========================================================================================
    public static class MoveFx
    {
        // ---------- materials ----------
        private static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();
        private static readonly Dictionary<string, Texture2D> texs = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Shader.Find returns null for an unknown name, so each ?? falls through to the next
        /// candidate, ending at Sprites/Default.
        /// </summary>
        private static Shader AdditiveShader()
        {
            return Shader.Find("Legacy Shaders/Particles/Additive")
                ?? Shader.Find("Particles/Additive")
                ?? Shader.Find("Mobile/Particles/Additive")
                ?? Shader.Find("Sprites/Default");
        }

        private static Shader AlphaShader()
        {
            return Shader.Find("Legacy Shaders/Particles/Alpha Blended")
                ?? Shader.Find("Sprites/Default");
        }

        // ---------- light pillar over a point ----------
        public static GameObject Pillar(Transform parent, Vector3 localBase, Color c, float height = 45f)
        {
            // The line is in local space from the object's origin straight up to height, tapering
            // from 0.35 to 0.08 wide and fading from 0.55 alpha to fully transparent at the top.
            var go = new GameObject("PokePillar");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localBase;
            var lr = go.AddComponent<LineRenderer>();
            lr.material = Mat("glow", true);
            lr.useWorldSpace = false;
            lr.positionCount = 2;
            lr.SetPosition(0, Vector3.zero);
            lr.SetPosition(1, Vector3.up * height);
            lr.startWidth = 0.35f;
            lr.endWidth = 0.08f;
            lr.startColor = new Color(c.r, c.g, c.b, 0.55f);
            lr.endColor = new Color(c.r, c.g, c.b, 0.0f);
            // View alignment keeps the flat strip turned toward the camera from any angle.
            lr.alignment = LineAlignment.View;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = c;
            l.range = 6f;
            l.intensity = 2.2f;
            go.AddComponent<PillarPulse>();
            return go;
        }

        /// <summary>
        /// Animates the pillar built by Pillar. p swings between 0.6 and 1.0, so the width
        /// multiplier follows it and light intensity runs from 1.32 to 2.2.
        /// </summary>
        public class PillarPulse : MonoBehaviour
        {
            LineRenderer lr;
            Light l;
            float w0;

            void Start()
            {
                lr = GetComponent<LineRenderer>();
                l = GetComponent<Light>();
                w0 = lr ? lr.startWidth : 0.35f;
            }

            void Update()
            {
                float p = 0.8f + 0.2f * Mathf.Sin(Time.time * 2.2f);
                if (lr) lr.widthMultiplier = p;
                if (l) l.intensity = 2.2f * p;
                // The line is drawn in local space, so resetting world rotation every frame keeps
                // the pillar vertical even when the parent turns.
                transform.rotation = Quaternion.identity;
            }
        }

        // attach to an object; creates a pillar under it on start.
        public class PillarOnStart : MonoBehaviour
        {
            public Color color = new Color(0.75f, 0.45f, 1f);

            void Start()
            {
                // Raises the pillar base 0.3 above this object's origin, 45 units tall.
                MoveFx.Pillar(transform, Vector3.up * 0.3f, color, 45f);
            }
        }

        /// <summary>
        /// A cached entry is reused only while it still exists; a destroyed Material compares false
        /// in Unity, so it is rebuilt and replaces the stale entry.
        /// </summary>
        public static Material Mat(string tex, bool additive = true)
        {
            string key = tex + (additive ? "+" : "a");
            Material m;
            if (mats.TryGetValue(key, out m) && m) return m;
            m = new Material(additive ? AdditiveShader() : AlphaShader());
            m.mainTexture = Tex(tex);
            // Legacy particle shaders double _TintColor, so mid grey at 0.5 leaves the texture's
            // own brightness unchanged.
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            mats[key] = m;
            return m;
        }

        // procedural textures so nothing needs art assets
        private static Texture2D Tex(string name)
        {
            Texture2D t;
            if (texs.TryGetValue(name, out t) && t) return t;
            const int S = 64;
            t = new Texture2D(S, S, TextureFormat.RGBA32, false);
            // Clamp stops edge pixels from bleeding into the opposite side when sampled near the
            // border.
            t.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    // Maps pixel centres into -1..1. For example, x=0 gives 0.5/64*2-1 ≈ -0.984
                    // and x=63 gives about 0.984, so r reaches about 1.39 in the corners.
                    float u = (x + 0.5f) / S * 2f - 1f;
                    float v = (y + 0.5f) / S * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    float a = 0f;
                    switch (name)
                    {
                        // Quadratic falloff: the centre is 1, r=0.5 gives 0.25, and r≥1 gives 0.
                        case "glow": a = Mathf.Pow(Mathf.Clamp01(1f - r), 2f); break;
                        // A hard disc inside r=0.625 plus a soft cubic halo. The centre sums to
                        // 1.5, which the clamp below brings back to 1.
                        case "core": a = Mathf.Clamp01(1f - r*1.6f) + Mathf.Pow(Mathf.Clamp01(1f-r),3f)*0.5f; break;
                        // A thin horizontal streak: alpha is zero once |v| exceeds 1/7 ≈ 0.14, and
                        // it tapers toward the left and right edges.
                        case "spark": a = Mathf.Clamp01(1f - Mathf.Abs(v)*7f) * Mathf.Clamp01(1f-Mathf.Abs(u)); break;
                        // A band centred on r=0.82: r=0.82 gives 1, r=0.88 gives 0.5, and r beyond
                        // 0.94 gives 0.
                        case "ring": a = Mathf.Clamp01(1f - Mathf.Abs(r - 0.82f) / 0.12f); break;
                        // Radial falloff scaled between about 0.6 and 1 by Perlin noise, sampled
                        // at 0.15 per pixel for soft blotches.
                        case "smoke": a = Mathf.Clamp01(1f - r) * (0.6f + 0.4f * Mathf.PerlinNoise(x*0.15f, y*0.15f)); break;
                        case "leaf":
                            // A wide, flat ellipse that dims to 0.7 at its rim, crossed by a thin
                            // midrib line at 0.55 alpha.
                            float d = u*u/0.9f + v*v/0.18f;
                            a = d < 1f ? 1f - d*0.3f : 0f;
                            if (Mathf.Abs(v) < 0.03f && Mathf.Abs(u) < 0.9f) a = 0.55f;
                            break;
                        case "petal": a = (u*u/0.35f + (v+0.1f)*(v+0.1f)/0.8f) < 1f ? 1f : 0f; break;
                        // A hard-edged diamond about 0.45 wide to each side and reaching the full
                        // height.
                        case "shard": a = (Mathf.Abs(u)*2.2f + Mathf.Abs(v)) < 1f ? 1f : 0f; break;
                        // A soft rim around r=0.8, a small highlight disc up and to the left, and
                        // at least 0.15 alpha anywhere inside the rim.
                        case "bubble": a = Mathf.Clamp01(1f - Mathf.Abs(r - 0.8f)/0.18f)*0.9f + (Vector2.Distance(new Vector2(u,v), new Vector2(-0.3f,0.3f)) < 0.18f ? 0.9f : 0f); if (r < 0.8f) a = Mathf.Max(a, 0.15f); break;
                        case "star":
                            // The radius limit m follows |cos(2.5·angle)|, which peaks five times
                            // around the circle. That gives five points reaching r=0.95, with
                            // notches at 0.45.
                            float ang = Mathf.Atan2(v, u);
                            float m = 0.45f + 0.5f*Mathf.Pow(Mathf.Abs(Mathf.Cos(ang*2.5f)),3f);
                            a = r < m ? 1f : 0f; break;
                        case "blade":
                            // A vertical strip above v=-0.6 that narrows upward, from about 0.118
                            // half-width at v=-0.6 to about 0.031 at the top, plus a crossbar near
                            // v=-0.7.
                            a = (Mathf.Abs(u) < 0.12f * (1f - (v+1f)/2.2f) + 0.02f && v > -0.6f) ? 1f
                              : (Mathf.Abs(v+0.7f) < 0.06f && Mathf.Abs(u) < 0.3f) ? 1f : 0f; break;
                        case "rock":
                            // A diamond whose edge is pushed in by up to 0.15 of Perlin noise, for
                            // an irregular outline.
                            a = (Mathf.Abs(u) + Mathf.Abs(v)*0.8f + 0.15f*Mathf.PerlinNoise(x*0.3f,y*0.3f)) < 0.95f ? 1f : 0f; break;
                        case "z":
                            // Three strokes: a top bar, a bottom bar and a diagonal along u=v that
                            // joins bottom-left to top-right.
                            bool zt = Mathf.Abs(v-0.6f)<0.14f && Mathf.Abs(u)<0.6f;
                            bool zb = Mathf.Abs(v+0.6f)<0.14f && Mathf.Abs(u)<0.6f;
                            bool zd = Mathf.Abs(u-v)<0.18f && Mathf.Abs(u)<0.6f;
                            a = (zt||zb||zd) ? 1f : 0f; break;
                        case "note":
                            // A round head low on the left, a vertical stem rising from it, and a
                            // short flag at the top of the stem.
                            bool el = Vector2.Distance(new Vector2(u,v), new Vector2(-0.2f,-0.5f)) < 0.3f;
                            bool stem = Mathf.Abs(u-0.08f) < 0.07f && v > -0.5f && v < 0.7f;
                            bool hook = v > 0.5f && v < 0.7f && u > 0.08f && u < 0.5f;
                            a = (el||stem||hook) ? 1f : 0f; break;
                        default: a = Mathf.Clamp01(1f - r); break;
                    }
                    // The clamp matters for shapes like core whose sums exceed 1.
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(a)));
                }
            }
            // SetPixel only changes the CPU copy; Apply uploads it so the texture actually
            // renders.
            t.Apply();
            texs[name] = t;
            return t;
        }

        /// <summary>
        /// Returns a point on the body's surface facing the target in the horizontal plane. For
        /// radius 1 and a target due east, it returns core + (0.9, 0.35, 0). When the target is
        /// within about 0.1 horizontally, the body's forward is used instead. A missing body
        /// returns the target itself.
        /// </summary>
        public static Vector3 Mouth(CharacterBody b, Vector3 towards)
        {
            if (!b) return towards;
            Vector3 d = (towards - b.corePosition); d.y = 0;
            if (d.sqrMagnitude < 0.01f) d = b.transform.forward;
            return b.corePosition + d.normalized * b.radius * 0.9f + Vector3.up * b.radius * 0.35f;
        }

        // ---------- particle emitter one-shot ----------
        public class PS
        {
            /// <summary>
            /// Settings read by Emit. Each jitter is a fraction: life 0.5 with lifeJitter 0.3 gives
            /// lifetimes from 0.35 to 0.65.
            /// </summary>
            public string tex = "glow";
            public bool additive = true;
            public Color a = Color.white, b = Color.white;
            /// <summary>
            /// Particles released at time zero. Emit casts this to short.
            /// </summary>
            public int burst = 0;
            public float rate = 0f;
            public float life = .5f, lifeJitter = .3f;
            public float speed = 5f, speedJitter = .5f;
            public float size = .5f, sizeJitter = .4f;
            /// <summary>
            /// Multiplier on start size reached at the end of each particle's life.
            /// </summary>
            public float endSize = 1f;
            public float gravity = 0f;
            public float angle = 25f;
            public float radius = .1f;
            public bool sphere = false;
            public float spin = 0f;          // sprite rotation per second
            public float drag = 0f;
            public float noise = 0f;
            public bool local = false;
            /// <summary>
            /// Length of one emission cycle; Emit uses at least 0.05.
            /// </summary>
            public float duration = .5f;
            public bool stretch = false;
            public float endAlpha = 0f;
            public bool ringShape = false;
        }

        /// <summary>
        /// Anything parented under the holder is destroyed with it after life seconds.
        /// </summary>
        public static GameObject Holder(Vector3 pos, float life)
        {
            var h = new GameObject("PokeMoveFx");
            h.transform.position = pos;
            Object.Destroy(h, life);
            return h;
        }

        public static Light Flash(Vector3 pos, Color c, float intensity, float range, float life)
        {
            // The holder outlives the fade by 0.1 s so the coroutine can reach zero before the
            // light disappears.
            var h = Holder(pos, life + .1f);
            var l = h.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = c; l.range = range; l.intensity = intensity; l.shadows = LightShadows.None;
            Plugin.Instance.StartCoroutine(FadeLight(l, intensity, life));
            return l;
        }

        private static IEnumerator FadeLight(Light l, float from, float life)
        {
            // Linear fade. For from=4 and life=0.5, intensity is 2 at t=0.25. The loop ends early
            // if the light is destroyed.
            float t = 0; while (l && t < life) { l.intensity = from * (1 - t/life); t += Time.deltaTime; yield return null; }
        }

        public static ParticleSystem Emit(Transform parent, Vector3 pos, Quaternion rot, PS p)
        {
            var go = new GameObject("PokeMovePS");
            go.transform.SetParent(parent, false);
            go.transform.position = pos; go.transform.rotation = rot;
            var ps = go.AddComponent<ParticleSystem>();
            // disable auto builtins so we keep full control
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var m = ps.main;
            m.duration = Mathf.Max(0.05f, p.duration);
            m.loop = false;
            m.playOnAwake = false;
            m.startLifetime = new ParticleSystem.MinMaxCurve(p.life*(1-p.lifeJitter), p.life*(1+p.lifeJitter));
            m.startSpeed = new ParticleSystem.MinMaxCurve(p.speed*(1-p.speedJitter), p.speed*(1+p.speedJitter));
            m.startSize = new ParticleSystem.MinMaxCurve(p.size*(1-p.sizeJitter), p.size*(1+p.sizeJitter));
            m.startColor = new ParticleSystem.MinMaxGradient(p.a, p.b);
            m.gravityModifier = new ParticleSystem.MinMaxCurve(p.gravity);
            m.simulationSpace = p.local ? ParticleSystemSimulationSpace.Local : ParticleSystemSimulationSpace.World;
            // Caps the live particles per emitter regardless of burst or rate.
            m.maxParticles = 600;
            // Spinning sprites start at random angles so they don't rotate in lockstep.
            if (p.spin != 0) m.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI*2);

            var em = ps.emission;
            em.rateOverTime = new ParticleSystem.MinMaxCurve(p.rate);
            if (p.burst > 0) em.SetBursts(new[]{ new ParticleSystem.Burst(0f, (short)p.burst) });

            var sh = ps.shape;
            sh.enabled = true;
            if (p.ringShape)
            {
                // Zero radiusThickness emits only from the circle's edge, not its interior.
                sh.shapeType = ParticleSystemShapeType.Circle; sh.radius = p.radius; sh.radiusThickness = 0;
            }
            else if (p.sphere)
            {
                sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = p.radius;
            }
            else
            {
                sh.shapeType = ParticleSystemShapeType.Cone; sh.angle = p.angle; sh.radius = p.radius;
            }

            var so = ps.sizeOverLifetime;
            so.enabled = true;
            // Scales linearly from 1 to endSize. For example, endSize 0.3 shrinks particles to 30%
            // by death.
            so.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0,1,1,p.endSize));

            var co = ps.colorOverLifetime;
            co.enabled = true;
            var grad = new Gradient();
            // Alpha holds at 1 until 60% of life, then falls linearly to endAlpha.
            grad.SetKeys(
                new GradientColorKey[]{ new GradientColorKey(Color.white,0), new GradientColorKey(Color.white,1) },
                new GradientAlphaKey[]{ new GradientAlphaKey(1,0), new GradientAlphaKey(1,0.6f), new GradientAlphaKey(p.endAlpha,1) });
            co.color = grad;

            // Each particle gets its own spin rate between -spin and +spin.
            if (p.spin != 0) { var ro = ps.rotationOverLifetime; ro.enabled = true; ro.z = new ParticleSystem.MinMaxCurve(-p.spin, p.spin); }
            if (p.drag > 0) { var ld = ps.limitVelocityOverLifetime; ld.enabled = true; ld.drag = new ParticleSystem.MinMaxCurve(p.drag); }
            if (p.noise > 0) { var n = ps.noise; n.enabled = true; n.strength = new ParticleSystem.MinMaxCurve(p.noise); n.frequency = 0.8f; }

            // Adding a ParticleSystem brings its renderer along, so GetComponent finds it here.
            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.material = Mat(p.tex, p.additive);
            if (p.stretch) { rend.renderMode = ParticleSystemRenderMode.Stretch; rend.velocityScale = 0.06f; rend.lengthScale = 1.5f; }
            ps.Play();
            // Lifetime covers emission plus twice the base particle life, which is enough for
            // jittered lifetimes up to life·(1+jitter) when jitter is at most 1. For example,
            // duration 0.5 and life 0.5 give 2.0 s.
            Object.Destroy(go, p.duration + p.life*2 + 0.5f);
            return ps;
        }

        // ---------- burst preset (unparented; for attached effects use Emit) ----------
        public static void Burst(Vector3 pos, Color a, Color b, int count, float speed, float size, float life, string tex = "glow", float gravity = 0f, bool additive = true)
        {
            // A brief spherical puff with no parent, so it stays in world space. Non-glow sprites
            // spin at 6 and particles shrink to 30%.
            Emit(null, pos, Quaternion.identity, new PS{ tex=tex, a=a, b=b, burst=count, speed=speed, size=size, life=life, sphere=true, radius=0.2f, gravity=gravity, additive=additive, duration=0.1f, spin = tex=="glow"?0:6f, endSize=0.3f });
        }

        // an expanding ring in the plane facing the given normal (flat quad)
        public static void Ring(Vector3 pos, Color c, float from, float to, float life, Vector3 normal, string tex="ring")
        {
            Plugin.Instance.StartCoroutine(RingCo(pos, c, from, to, life, normal, tex));
        }
        /// <summary>
        /// Uses an up normal, so the ring lies flat on the ground.
        /// </summary>
        public static void Ring(Vector3 pos, Color c, float from, float to, float life, string tex="ring") => Ring(pos, c, from, to, life, Vector3.up, tex);

        private static IEnumerator RingCo(Vector3 pos, Color c, float from, float to, float life, Vector3 normal, string tex)
        {
            var h = Holder(pos, life + 0.1f);
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // Removes the primitive's collider so the ring never blocks anything.
            Object.Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(h.transform, false);
            go.transform.rotation = Quaternion.LookRotation(normal);
            var mr = go.GetComponent<MeshRenderer>();
            // A per-ring copy lets this ring's colour and fade change without tinting the shared
            // cached material. It is destroyed when the loop ends.
            var m = new Material(Mat(tex, true));
            mr.sharedMaterial = m;
            float t = 0;
            while (go && t < life)
            {
                float p = t/life;
                // Ease-out growth: halfway through, p=0.5 gives 1-0.25 = 0.75 of the distance from
                // from to to.
                float s = Mathf.Lerp(from, to, 1-(1-p)*(1-p));
                // The quad is one unit across, so doubling makes s its half-width; the ring
                // texture's band then sits at 0.82·s.
                go.transform.localScale = Vector3.one * s * 2f;
                Color cc = c; cc.a = c.a * (1 - p);
                m.color = cc;
                if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", cc * 0.6f);
                t += Time.deltaTime;
                yield return null;
            }
            Object.Destroy(m);
        }

        // a world-space line renderer for beams; the caller sets its points
        public static LineRenderer Line(Transform parent, Color c, float width, string tex = "glow")
        {
            var go = new GameObject("PokeMoveLine");
            go.transform.SetParent(parent, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.material = Mat(tex, true);
            lr.startColor = lr.endColor = c;
            lr.startWidth = lr.endWidth = width;
            lr.useWorldSpace = true;
            // Rounded caps soften the beam ends.
            lr.numCapVertices = 4;
            lr.alignment = LineAlignment.View;
            return lr;
        }

        public static void Shake(Vector3 pos, float amp, float dur, float radius)
        {
            // A 30 Hz wave with the given amplitude, lasting dur and felt within radius of pos.
            ShakeEmitter.CreateSimpleShakeEmitter(pos, new Wave { amplitude = amp, frequency = 30f, cycleOffset = 0f }, dur, radius, true);
        }

        // over-time animation helper: f(t01)
        public static IEnumerator Over(float dur, Action<float> body)
        {
            float t = 0;
            while (t < dur) { body(t / dur); t += Time.deltaTime; yield return null; }
            body(1f);
        }

        // body position accessor that won't explode if something is missing
        public static Vector3 Pos(CharacterBody b, Vector3 fallback) { return b ? b.corePosition : fallback; }

        /// <summary>
        /// Parses an HTML-style colour string; any alpha written in the string is overridden by a.
        /// </summary>
        public static Color C(string hex, float a = 1f)
        {
            Color col; ColorUtility.TryParseHtmlString(hex, out col); col.a = a; return col;
        }
    }
}
