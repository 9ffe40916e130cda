using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using RoR2;
using R2API;
using RoR2.ContentManagement;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace PokeTrainer {
    // ================================================================ TrainerLooks
    // Show each trainer body as the trainer its skin names. Rather than steal a
    // body's skeleton (rigs differ per body), we let the body build its own model,
    // hide its renderers and pose our model from its bones - so our model always
    // carries its own rig.
    //
    // The skin list stands in for the trainer roster: skin k wears Roster[k]
    // (or Classic[k]), and skin 0 is Red.
    public static class TrainerLooks {
        public class Trainer {
            public string name;
            public string model;          // per-trainer mesh; null keeps the body's own model
            public string voice;          // which trainer voicelines play
            public Style style;               // which pose idles their arms
        }

        public enum Style {
            Red = 0,
            Blue = 1,
            Misty = 2,
            Green = 3,
            Brock = 4,
            Giovanni = 5,
        }

        // The roster, in skin order.
        public static readonly Trainer[] Roster = {
            new Trainer { name = "Red",      model = "red",      voice = "red",      style = Style.Red },
            new Trainer { name = "Blue",     model = "blue",     voice = "blue",     style = Style.Blue },
            new Trainer { name = "Misty",    model = "misty",    voice = "misty",    style = Style.Misty },
            new Trainer { name = "Green",    model = "green",    voice = "leaf",     style = Style.Green },
            new Trainer { name = "Brock",    model = "brock",    voice = "brock",    style = Style.Brock },
            new Trainer { name = "Giovanni", model = "giovanni", voice = "giovanni", style = Style.Giovanni },
        };

        // The classic look, kept behind LetsGoTrainers=off: no models and no names,
        // only voices and poses.
        public static readonly Trainer[] Classic = {
            new Trainer { voice = "ash",  style = Style.Red },
            new Trainer { voice = "red",  style = Style.Red },
            new Trainer { voice = "misty", style = Style.Misty },
            new Trainer { voice = "may",  style = Style.Green },
            new Trainer { voice = "dawn", style = Style.Green },
            new Trainer { voice = "giovanni", style = Style.Giovanni },
        };

        // Let's Go trainers (LetsGoTrainers) pick Roster, otherwise Classic; skin k
        // selects entry k, clamped to the list.
        public static Trainer For(int skin) {
            Trainer[] r = Plugin.LetsGoTrainers.Value ? Roster : Classic;
            // Out-of-range skins clamp to the list. With six Classic entries, skin 9 uses entry 5
            // and skin -1 uses entry 0.
            return r[Mathf.Clamp(skin, 0, r.Length - 1)];
        }

        // ------------------------------------------------------------ models

        // skin key -> the model prefab, loaded once from the pack.
        static readonly Dictionary<string, GameObject> prefabs =
            new Dictionary<string, GameObject>();

        static GameObject Prefab(string key) {
            if (prefabs.TryGetValue(key, out GameObject go)) return go;
            go = Pokedex.Bundle ? Pokedex.Bundle.LoadAsset<GameObject>(key) : null;
            if (!go) Plugin.Log.LogInfo(
                $"Trainer model '{key}' isn't in the model pack yet (run BuildNpcs.bat).");
            // A missing model is cached as null, so the log line appears once per key.
            prefabs[key] = go;                 // null caches too, no re-probing
            return go;
        }

        // A persistent scanner (see Scanner) wears every trainer body with the model
        // its own skin selection names.
        public static void Init() {
            var go = new GameObject("PokeTrainerLooks");
            // The scanner survives scene loads, so it is created once per game session.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<Scanner>();
        }

        // Gives the trainer body's skins the current roster's names in the select menu,
        // as language overlays; no skin asset is patched.
        public static void RenameSkins() {
            try {
                if (!TrainerSurvivor.BodyPrefab) return;
                BodyIndex idx = BodyCatalog.FindBodyIndex(TrainerSurvivor.BodyPrefab);
                SkinDef[] skins = idx == BodyIndex.None ? null : SkinCatalog.GetBodySkinDefs(idx);
                // Classic entries have no names, so Classic mode renames nothing.
                for (int i = 0; skins != null && i < skins.Length && i < Roster.Length; i++)
                    if (skins[i] && For(i).name != null)
                        LanguageAPI.AddOverlay(skins[i].nameToken, For(i).name);
            } catch (Exception e) { Plugin.Log.LogWarning("Skin rename: " + e.Message); }
        }

        // One-shot "the trainer did a thing" signal; the Wearer holds its pose momentarily.
        public static void Moment(string evt) {
            var lp = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            // Moments pose only the local player's trainer body.
            if (!lp || !TrainerSurvivor.IsTrainerBody(lp) || !lp.modelLocator
                    || !lp.modelLocator.modelTransform) return;
            var w = lp.modelLocator.modelTransform.GetComponentInChildren<Wearer>();
            if (w) w.Moment(evt);
        }

        // ------------------------------------------------------------ wearing

        // Every 0.4s, finds each trainer body's skin controller and makes it wear the
        // model its current skin names. One already wearing that model is left in
        // place, so it costs one FindObjectsOfType and nothing else.
        class Scanner : MonoBehaviour {
            float next;
            void Update() {
                // Unscaled time keeps the scan ticking while the game is paused.
                if (Time.unscaledTime < next) return;
                next = Time.unscaledTime + 0.4f;
                if (!TrainerSurvivor.BodyPrefab) return;
                BodyIndex idx = BodyCatalog.FindBodyIndex(TrainerSurvivor.BodyPrefab);
                SkinDef[] skins = idx == BodyIndex.None ? null : SkinCatalog.GetBodySkinDefs(idx);
                if (skins == null || skins.Length == 0) return;
                foreach (var msc in FindObjectsOfType<ModelSkinController>()) {
                    // A controller counts as a trainer's only if its skin list matches the trainer
                    // body's in length and first entry.
                    if (!msc || msc.skins == null || msc.skins.Length != skins.Length
                        || msc.skins[0] != skins[0]) continue;   // ours only (all share skins[0])
                    // A negative skin index is treated as skin 0.
                    Trainer t = For(Mathf.Max(0, msc.currentSkinIndex));
                    var w = msc.GetComponent<Wearer>();
                    if (w && w.key == t.model) continue;                  // already what's named
                    // DestroyImmediate runs OnDestroy now, restoring the body's renderers. If the
                    // new skin names no model (as in Classic), none replaces the old one.
                    if (w) { DestroyImmediate(w); continue; }   // the new model next scan, once the old one is gone
                    if (t.model != null) {
                        GameObject pf = Prefab(t.model);
                        // When the prefab is missing, no Wearer is added and the body keeps its
                        // own look.
                        if (pf) msc.gameObject.AddComponent<Wearer>().Build(pf, t);
                    }
                }
            }
        }

        // One instance per trainer model root: hides the body's renderers, poses our
        // model from the body's skeleton every frame, and lays arm and head poses
        // over it for idles and moments.
        public class Wearer : MonoBehaviour {
            public string key;
            Trainer who;
            GameObject look;
            Renderer[] hidden = new Renderer[0];
            bool[] hiddenWas = new bool[0];
            // Paired bones: ours (g) follow the body's (d) with a rest offset.
            readonly List<Transform> gBones = new List<Transform>();
            readonly List<Transform> dBones = new List<Transform>();
            readonly List<Quaternion> offset = new List<Quaternion>();
            Transform gHips, dHips;                      // grounding anchor pair
            Vector3 dHipsRestLocal, gHipsRestLocal;      // rest, in root-local space
            Transform rArm, rFore, rHand, lArm, lFore, lHand, head, spine;

            public void Build(GameObject pf, Trainer t) {
                who = t;
                key = t.model;
                try {
                    // The body's own model supplies the skeleton: the mesh with the
                    // most bones. Every other real renderer is hidden, not destroyed,
                    // so visibility can be restored when we go.
                    var drive = GetComponentsInChildren<SkinnedMeshRenderer>(true)
                        .Where(r => r.sharedMesh && r.bones != null && r.bones.Length > 0)
                        .OrderByDescending(r => r.bones.Length).FirstOrDefault();
                    if (!drive) { Plugin.Log.LogWarning($"{t.name}: trainer rig not found"); return; }
                    hidden = GetComponentsInChildren<Renderer>(true)
                        .Where(r => !(r is ParticleSystemRenderer)).ToArray();
                    // Prior flags are kept so OnDestroy can put them back exactly as they were.
                    hiddenWas = hidden.Select(r => r.forceRenderingOff).ToArray();

                    look = Instantiate(pf, transform, false);   // our model, local 0 under the root
                    look.name = $"Look_{t.model}";
                    // Nothing on our model may take part in hits or add to the body's hurtboxes.
                    foreach (var col in look.GetComponentsInChildren<Collider>(true)) Destroy(col);
                    // Animators are disabled so they don't overwrite the bones posed from the body
                    // each frame.
                    foreach (var an in look.GetComponentsInChildren<Animator>(true)) an.enabled = false;
                    Assets.FixMaterials(look);

                    var gs = look.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                    // The bones are moved from outside the mesh's own rig. Live bounds keep the
                    // model from being culled on stale ones.
                    foreach (var s in gs) s.updateWhenOffscreen = true;
                    var dBind = BindWorld(new[] { drive });
                    var gBind = BindWorld(gs);
                    // Bones by name, case-insensitive, in the body's rig (D) or ours (G).
                    Transform D(string c) => dBind.Keys.FirstOrDefault(x => x.name.Equals(c, StringComparison.OrdinalIgnoreCase));
                    Transform G(string c) => gBind.Keys.FirstOrDefault(x => x.name.Equals(c, StringComparison.OrdinalIgnoreCase));
                    Transform dH = D("Hips"), dHd = D("Head"), gH = G("Hips"), gHd = G("Head");
                    // Height: Head-to-Hips distance, model to host, ratio applied.
                    float hD = dH && dHd ? Vector3.Distance(Pos(dBind[dH]), Pos(dBind[dHd])) : 0f;
                    float hG = gH && gHd ? Vector3.Distance(Pos(gBind[gH]), Pos(gBind[gHd])) : 0f;
                    // For example, a host Head-Hips distance of 0.5 and a model distance of 1.0
                    // halve the model's scale.
                    if (hD > .001f && hG > .001f) look.transform.localScale *= hD / hG;
                    else {   // fallback: bounding-box heights
                        float hBody = drive.bounds.size.y, hMdl = Bounds(gs).size.y;
                        if (hBody > .01f && hMdl > .01f) look.transform.localScale *= hBody / hMdl;
                    }
                    // Orientation: rotate the model so its Hips-to-Head and sagittal axes
                    // match the host's, whatever its art space.
                    gBind = BindWorld(gs);
                    Quaternion turn = Frame(dBind, D("Hips"), D("Head"), D("LThigh"), D("RThigh"))
                                    * Quaternion.Inverse(Frame(gBind, G("Hips"), G("Head"), G("LThigh"), G("RThigh")));
                    look.transform.rotation = turn * look.transform.rotation;
                    // Position: line our Hips up with the host's; without Hips, center
                    // the bounds and put the feet on the host's.
                    gBind = BindWorld(gs);
                    if (dH && gH) look.transform.position += Pos(dBind[dH]) - Pos(gBind[gH]);
                    else {
                        Bounds mb = drive.bounds, k = Bounds(gs);
                        Vector3 c = mb.center, kc = k.center;
                        look.transform.position += new Vector3(c.x - kc.x, mb.min.y - k.min.y, c.z - kc.z);
                    }
                    gBind = BindWorld(gs);
                    // Copy the body's world pose onto our corresponding bone,
                    // preserving the base-pose offset.
                    var byName = new Dictionary<string, Transform>();
                    // Matching is by lower-cased name. When two host bones lower-case alike, the
                    // later one wins.
                    foreach (var keyBone in dBind.Keys) byName[keyBone.name.ToLowerInvariant()] = keyBone;
                    // Parents come before children, so in LateUpdate a parent's rotation never
                    // shifts a child that was already set.
                    foreach (var bone in gBind.Keys.OrderBy(Depth)) {
                        if (!byName.TryGetValue(bone.name.ToLowerInvariant(), out Transform td)) continue;
                        gBones.Add(bone); dBones.Add(td);
                        // At rest, host rotation times offset gives our bone's bind rotation back.
                        offset.Add(Quaternion.Inverse(dBind[td].rotation) * gBind[bone].rotation);
                    }
                    // Grounding anchor: Hips, rest offsets; height floats, feet down.
                    gHips = G("Hips"); dHips = D("Hips");
                    if (gHips && dHips) {
                        // Rest points are stored in root-local space, so moving or turning the
                        // root doesn't read as hip motion.
                        dHipsRestLocal = transform.InverseTransformPoint(Pos(dBind[dHips]));
                        gHipsRestLocal = transform.InverseTransformPoint(Pos(gBind[gHips]));
                    }
                    // Bones the arm and head poses drive.
                    rArm = G("RArm"); rFore = G("RForeArm"); rHand = G("RHand");
                    lArm = G("LArm"); lFore = G("LForeArm"); lHand = G("LHand");
                    head = G("Head");
                    spine = G("Spine3") ?? G("Spine2");
                    // Which side of the root the right arm sits on, so mirrored rigs aim right.
                    if (rArm && gHips)
                        rSide = Mathf.Sign(Vector3.Dot(rArm.position - gHips.position, transform.right));
                    if (rSide == 0f) rSide = 1f;
                    lastPos = transform.position;
                    Plugin.Log.LogInfo($"{t.name}: wearing our model, {gBones.Count} bones paired.");
                } catch (Exception e) { Plugin.Log.LogWarning($"{t.name}: {e}"); }

                // Frame from the Hips->Head axis and the thighs' lateral span, so
                // frames taken in different art spaces line up.
                static Quaternion Frame(Dictionary<Transform, Matrix4x4> bind,
                                        Transform hips, Transform head, Transform leg, Transform rightLeg) {
                    // Without all four bones, no turn is applied.
                    if (!hips || !head || !leg || !rightLeg) return Quaternion.identity;
                    Vector3 up = (Pos(bind[head]) - Pos(bind[hips])).normalized;
                    Vector3 riT = (Pos(bind[leg]) - Pos(bind[rightLeg])).normalized;
                    // The thigh span crossed with up gives forward, so only the two axes the rigs
                    // share decide the frame.
                    return Quaternion.LookRotation(Vector3.Cross(riT, up), up);
                }
            }

            // The arm poses. Each puts the arms inside the silhouette - crossed over
            // the chest, behind the back, or on the hips - or raises one for a gesture.
            struct Arm { public Vector3 upper, fore; public Arm(Vector3 u, Vector3 f) { upper = u; fore = f; } }
            class Pose { public Arm? r, l; public float headPitch, headYaw, wave; }
            static Arm A(float ux, float uy, float uz, float fx, float fy, float fz) => new Arm(new Vector3(ux, uy, uz), new Vector3(fx, fy, fz));

            static readonly Pose Point = new Pose { r = A(.15f, .15f, 1f, .1f, .2f, 1f) };                              // relaxed front point
            static readonly Pose FistPump = new Pose { r = A(.3f, .95f, .15f, .05f, 1f, .05f), headPitch = -10f };
            static readonly Pose Cheer = new Pose { r = A(.4f, .9f, 0f, .25f, 1f, 0f), l = A(.4f, .9f, 0f, .25f, 1f, 0f), headPitch = -15f };
            static readonly Pose CapTug = new Pose { r = A(.55f, .25f, .45f, -.35f, .9f, .3f), headPitch = 12f };      // right hand up at the brim
            static readonly Pose CrossArms = new Pose { r = A(.25f, -.9f, .35f, -1f, .12f, .3f), l = A(.25f, -.9f, .3f, -1f, .05f, .35f) };
            static readonly Pose HandsOnHips = new Pose { r = A(.75f, -.6f, -.1f, -.55f, -.45f, .2f), l = A(.75f, -.6f, -.1f, -.55f, -.45f, .2f) };
            static readonly Pose Wave = new Pose { r = A(.65f, .6f, .1f, .1f, 1f, 0f), wave = 1f };
            static readonly Pose Dismiss = new Pose { r = A(.55f, -.35f, .45f, .85f, .1f, .55f), headYaw = -15f };
            static readonly Pose BehindBack = new Pose { r = A(.2f, -.9f, -.45f, -.6f, -.2f, -.8f), l = A(.2f, -.9f, -.45f, -.6f, -.2f, -.8f), headPitch = -5f }; // hands behind the back
            static readonly Pose Slump = new Pose { headPitch = 28f };                                                  // head down
            static readonly Pose Shrug = new Pose { r = A(.7f, -.5f, .3f, .4f, .4f, .8f), l = A(.7f, -.5f, .3f, .4f, .4f, .8f), headYaw = 10f }; // arms spread

            // Each trainer idles their own way: Blue and Brock fold their arms, Misty
            // puts her hands on her hips, Giovanni stands at ease. Red and Green don't.
            Pose Idle => who?.style switch {
                Style.Blue or Style.Brock => CrossArms,
                Style.Misty           => HandsOnHips,
                Style.Giovanni        => BehindBack,
                _                 => null };

            // Event map: the pose each trainer strikes for a moment.
            Pose ForMoment(string evt) {
                Style style = who == null ? Style.Red : who.style;
                switch (evt) {
                    case "sendout": case "command": case "throw":
                        return style == Style.Giovanni ? Dismiss : Point;
                    case "catch":
                        return style == Style.Misty || style == Style.Green ? Cheer
                             : style == Style.Giovanni ? Dismiss
                             : style == Style.Blue ? Point : FistPump;
                    case "faint": case "breakfree":
                        return style == Style.Giovanni ? Dismiss : style == Style.Blue ? Shrug : Slump;
                    case "levelup": case "evolve":
                        return style == Style.Giovanni ? BehindBack : style == Style.Green ? Wave
                             : style == Style.Red ? CapTug : FistPump;
                    case "cheer": case "teleporter":
                        return style == Style.Misty || style == Style.Green ? Cheer
                             : style == Style.Giovanni ? BehindBack : style == Style.Red ? CapTug : FistPump;
                    case "legendary": case "stagestart": case "wild": case "runstart": case "runstart_pikachu":
                        return style == Style.Giovanni ? BehindBack : style == Style.Green ? Wave
                             : style == Style.Red ? CapTug : Point;
                    default: return null;
                }
            }

            public void Moment(string evt) {
                Pose p = ForMoment(evt);
                if (p == null) return;
                // Slump runs 1.6 s; every other pose runs 1.3 s.
                act = p; actStart = Time.time; actLen = p == Slump ? 1.6f : 1.3f;
            }

            // Moment strength over the pose's lifetime: quick ramp, held body, ramp out.
            float ActW() {
                // With a length of 1.3 s, the weight is 0.5 at 0.075 s and full from 0.15 s to
                // 0.95 s. It then falls to 0 at 1.3 s.
                float age = Time.time - actStart;
                return act == null || age > actLen ? 0f
                       : Mathf.Clamp01(Mathf.Min(age / .15f, (actLen - age) / .35f));
            }

            Pose act;
            float actLen;
            /// <summary>
            /// Starting far in the past means no moment is active at spawn.
            /// </summary>
            float actStart = -99f;
            float idleW;          // 0 moving -> 1 still: the arm fold fades in
            float stillFor;
            /// <summary>
            /// The first fidget comes no sooner than 6 s of game time.
            /// </summary>
            float fidgetUntil, nextFidget = 6f, fidgetYaw;
            Vector3 lastPos;
            float rSide = 1f;

            void LateUpdate() {
                if (!look) return;
                // Hiding is reapplied every frame, not only at build, so the body's model stays
                // hidden even if its renderers are switched back on.
                foreach (var r in hidden) if (r) r.forceRenderingOff = true;

                // Pose: each bone world rotation = body's bone rotation carried
                // over by the rest offset.
                for (int i = 0; i < gBones.Count; i++)
                    if (gBones[i] && dBones[i]) gBones[i].rotation = dBones[i].rotation * offset[i];

                // Grounding: our Hips follow the body's Hips' root-local movement
                // from rest.
                if (gHips && dHips) {
                    // Offsetting the host's hips from rest carries crouches and bobbing over to
                    // our model. Our own rest height stays underneath.
                    Vector3 live = transform.InverseTransformPoint(dHips.position) - dHipsRestLocal;
                    gHips.position = transform.TransformPoint(gHipsRestLocal + live);
                }

                // Motion: speed this tick; idle and resting fidget both ease.
                float dt = Mathf.Max(Time.deltaTime, 1e-4f);
                float spd = (transform.position - lastPos).magnitude / dt;
                lastPos = transform.position;
                // Moving slower than 0.6 units/s counts as standing still.
                stillFor = spd < .6f ? stillFor + dt : 0f;
                // After 1.2 s still, the fold fades in at 2/s (0.5 s to full) and drops at 6/s
                // (about 0.17 s).
                idleW = Mathf.MoveTowards(idleW, stillFor > 1.2f ? 1f : 0f, dt * (stillFor > 1.2f ? 2f : 6f));
                // Fidgets start only after 3 s still. Each one is followed by a 5-9 s gap.
                if (stillFor > 3f && Time.time > nextFidget) {          // slight head turn
                    fidgetUntil = Time.time + 2.2f;
                    fidgetYaw = UnityEngine.Random.Range(-35f, 35f);
                    nextFidget = Time.time + UnityEngine.Random.Range(5f, 9f);
                }
                // The head turns out and back along a half sine over 2.2 s.
                float fid = Time.time < fidgetUntil
                    ? Mathf.Sin(Mathf.Clamp01((fidgetUntil - Time.time) / 2.2f) * Mathf.PI) : 0f;

                // Arms: the moment OVER the character's own idle fold.
                float aw = ActW();
                // The idle fold gives way as the moment's weight rises, so the two never add to
                // more than full.
                if (idleW > .001f && Idle != null) Apply(Idle, idleW * (1f - aw));
                if (aw > .001f) Apply(act, aw);

                // Head: the resting fidget over the base pose.
                if (head && fid > .001f && aw < .5f)
                    head.rotation = Quaternion.AngleAxis(fidgetYaw * fid * idleW, transform.up)
                                  * head.rotation;
            }

            void Apply(Pose p, float w) {
                if (p.r.HasValue) AimArm(rArm, rFore, rHand, p.r.Value, rSide, w, p.wave);
                // The left arm uses the mirrored side, so one pose serves both arms.
                if (p.l.HasValue) AimArm(lArm, lFore, lHand, p.l.Value, -rSide, w, 0f);
                // Slerping from identity scales the head turn by w before it is applied over the
                // animated rotation.
                if (head && (p.headPitch != 0 || p.headYaw != 0))
                    head.rotation = Quaternion.Slerp(Quaternion.identity,
                        Quaternion.AngleAxis(p.headYaw, transform.up)
                        * Quaternion.AngleAxis(p.headPitch, transform.right), w) * head.rotation;
            }

            void AimArm(Transform upper, Transform fore, Transform hand, Arm a, float side, float w, float wave) {
                // root-local -> world, X mirrored for the left arm so a left-arm pose
                // is the right-arm pose reflected, not a duplicate.
                Vector3 Dir(Vector3 v) => transform.TransformDirection(new Vector3(v.x * side, v.y, v.z)).normalized;
                if (!upper || !fore || !hand) return;
                Vector3 bone = fore.position - upper.position;
                // A zero-length bone has no direction to aim, so it is left alone.
                if (bone.sqrMagnitude > 1e-8f)
                    upper.rotation = Quaternion.Slerp(Quaternion.identity,
                        Quaternion.FromToRotation(bone, Dir(a.upper)), w) * upper.rotation;
                Vector3 fv = a.fore;
                // The sway is ±0.45 sideways at 12 rad/s, about 1.9 waves per second.
                if (wave > 0f) fv += new Vector3(Mathf.Sin(Time.time * 12f) * 0.45f, 0f, 0f);  // waggle, re-read each frame
                bone = hand.position - fore.position;
                if (bone.sqrMagnitude > 1e-8f)
                    fore.rotation = Quaternion.Slerp(Quaternion.identity,
                        Quaternion.FromToRotation(bone, Dir(fv)), w) * fore.rotation;
            }

            void OnDestroy() {
                // This restores each renderer's own flag, not simply turning it back on.
                for (int i = 0; i < hidden.Length; i++)
                    if (hidden[i]) hidden[i].forceRenderingOff =
                        i < hiddenWas.Length && hiddenWas[i];
                if (look) Destroy(look);
            }

            static int Depth(Transform t) { int d = 0; while (t.parent) { d++; t = t.parent; } return d; }
            /// <summary>
            /// Column 3 of a world matrix is its translation.
            /// </summary>
            static Vector3 Pos(Matrix4x4 m) => m.GetColumn(3);

            // Each bone's world matrix in bind pose, from the meshes' bindposes;
            // the first mesh naming a bone wins.
            static Dictionary<Transform, Matrix4x4> BindWorld(IEnumerable<SkinnedMeshRenderer> smrs) {
                var bind = new Dictionary<Transform, Matrix4x4>();
                foreach (var smr in smrs) {
                    Matrix4x4[] poses = smr && smr.sharedMesh ? smr.sharedMesh.bindposes : null;
                    if (poses == null) continue;
                    Matrix4x4 l2w = smr.transform.localToWorldMatrix;
                    for (int i = 0; i < smr.bones.Length && i < poses.Length; i++)
                        if (smr.bones[i] && !bind.ContainsKey(smr.bones[i]))
                            bind[smr.bones[i]] = l2w * poses[i].inverse;
                }
                return bind;
            }

            // World bounds of all renderers but particles.
            static Bounds Bounds(IEnumerable<Renderer> rs) {
                // With no usable renderer, the result is zero-sized bounds, which fail the 0.01
                // size checks in Build.
                Bounds b = default(Bounds);
                bool any = false;
                foreach (var r in rs) {
                    if (!r || r is ParticleSystemRenderer) continue;
                    if (!any) { b = r.bounds; any = true; }
                    else b.Encapsulate(r.bounds);
                }
                return b;
            }
        }
    }
}
