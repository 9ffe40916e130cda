/*
 * Swaps a transformed player's body model for a creature prefab from the bundle, then keeps that
 * prefab sized, grounded, smoothed in flight and animated. Apply sets up all per-body state: the
 * instance, its measured foot offset, its animator and the captured original scale. Update and
 * LateUpdate do nothing useful until Apply has run. Update turns position changes into a
 * horizontal speed and uses it to drive either the prefab's Animator or a scripted bob, while
 * LateUpdate corrects height on the ground and eases the model while flying. Portraits renders
 * cached thumbnails one per Tick on a private layer, and GarterioArt reads optional art from
 * another mod's assembly by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace PokeTrainer;

// Replaces a transformed player's visible model with a creature model and animates it.
public class PokemonVisual : MonoBehaviour
{
    /// <summary>
    /// Null until Apply runs, so every per-frame path checks it before use.
    /// </summary>
    CharacterBody body;
    Transform modelT;
    CharacterModel characterModel;
    /// <summary>
    /// Captured only on the first Apply that finds a model, so applying a second species never
    /// compounds scales.
    /// </summary>
    Vector3 originalScale;
    bool hasOriginal;
    /// <summary>
    /// True while this component holds one increment of invisibilityCount; it keeps increments and
    /// decrements paired one for one.
    /// </summary>
    bool hidingOriginal;
    GameObject custom;
    Animator customAnimator;
    Vector3 lastPos;
    float walkCycle;
    float smoothSpeed;
    /// <summary>
    /// Negative means the faint sequence has not started; it is set on the first frame the body is
    /// seen dead.
    /// </summary>
    float faintAt = -1f;
    float standHeight = 1f;
    float lastHealth = -1f;
    Vector3 customBasePos;
    Vector3 customBaseScale;
    bool customBaseSet;
    /// <summary>
    /// Vertical distance from the feet down to the prefab's origin; NaN means it was never measured
    /// (flying at Apply, or no renderers), and that turns off ground correction.
    /// </summary>
    float bottomOff = float.NaN;
    public bool Hidden { get; private set; }
    bool shinyNoModel;
    bool fainted;
    Vector3 faintScale;
    string species;
    bool hasFlyAnim;
    float nextFlinch, nextSparkle;
    static readonly Quaternion Facing = Quaternion.Euler(0f, 180f, 0f);
    Vector3 smPos;
    Vector3 customLocal;     // the model's localPosition, observed after grounding, followed while flying
    Quaternion smRot;
    bool smInit;
    /// <summary>
    /// Start of the three-second window in which LateUpdate may ease the model down onto the
    /// ground.
    /// </summary>
    float appliedAt;
    /// <summary>
    /// Created once and reused for every renderer in SetGlow.
    /// </summary>
    MaterialPropertyBlock mpb;

    public string SpeciesName => species;

    void LateUpdate()
    {
        // Ground correction runs only while a measured model is visible, alive, not flying, and
        // its model transform is at least 90% of the captured scale.
        if (custom && body && !body.isFlying && !float.IsNaN(bottomOff) && !Hidden && !fainted && modelT && modelT.localScale.x >= originalScale.x * 0.9f
            && body.name.IndexOf("HermitCrab", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            // Snap rigidly to the surface beneath the feet every frame.
            float ground = body.footPosition.y;
            // The ray starts 2 units above the core and reaches 8 units; on a miss the feet's own
            // height is used.
            if (Physics.Raycast(body.corePosition + Vector3.up * 2f, Vector3.down, out RaycastHit down, 8f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) ground = down.point.y;
            float want = ground - bottomOff;
            Vector3 cp = custom.transform.position;
            // The 0.03 dead band avoids rewriting the position for differences too small to see.
            if (Mathf.Abs(cp.y - want) > 0.03f) custom.transform.position = new Vector3(cp.x, want, cp.z);
        }
        else if (custom && body && !body.isFlying && !float.IsNaN(bottomOff) && !Hidden && !fainted && modelT && modelT.localScale.x >= originalScale.x * 0.9f
            && Physics.Raycast(body.corePosition + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 10f,  LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
        {
            // Example: ground hit at y = 10 with bottomOff = 0.4 puts the prefab origin at 9.6.
            float want = hit.point.y - bottomOff;
            Vector3 cur = custom.transform.position;
            // The ground counts as near only when the feet are less than 0.5 above the hit point,
            // so a ray that lands far below does not pull the model down.
            bool groundNearFeet = body.footPosition.y - hit.point.y < 0.5f;
            // The correction is one-sided: a model more than 0.25 below the ground snaps up at any
            // time, but one more than 0.35 above is only eased down.
            if (cur.y < want - 0.25f)
                // Below the surface: snap up.
                custom.transform.position = new Vector3(cur.x, want, cur.z);
            else if (groundNearFeet && Time.time - appliedAt < 3f && cur.y > want + 0.35f)
                // For a few seconds after applying, ease the feet down onto the surface, but only where the ray
                // found ground near the feet.
                custom.transform.position = new Vector3(cur.x, Mathf.Lerp(cur.y, want, 1f - Mathf.Exp(-Time.deltaTime * 10f)), cur.z);
        }

        // Clearing smInit makes the next flight start at its target instead of easing from a stale
        // position.
        if (!custom || !modelT || !body || !body.isFlying)
        {
            smInit = false;
            return;
        }
        // Follow the model's offset from the body, not a captured world position.
        Vector3 flyTarget = modelT.TransformPoint(customLocal);
        // Flight rotation keeps only yaw: the forward vector is flattened and rebuilt with world
        // up, so the model does not pitch or roll with the body.
        Quaternion flyRot = modelT.rotation * Facing;
        Vector3 flat = flyRot * Vector3.forward; flat.y = 0f;
        if (flat.sqrMagnitude > 0.0001f) flyRot = Quaternion.LookRotation(flat.normalized, Vector3.up);
        // A target more than 5 units away (25 squared) is treated as a teleport and snapped to
        // rather than eased.
        if (!smInit || (smPos - flyTarget).sqrMagnitude > 25f) { smPos = flyTarget; smRot = flyRot; smInit = true; }
        // Exponential easing that does not depend on frame rate; at 60 fps a is about 0.21 per
        // frame.
        float a = 1f - Mathf.Exp(-Time.deltaTime * 14f);
        smPos = Vector3.Lerp(smPos, flyTarget, a);
        smRot = Quaternion.Slerp(smRot, flyRot, 1f - Mathf.Exp(-Time.deltaTime * 8f));
        custom.transform.SetPositionAndRotation(smPos, smRot);
    }

    /// <summary>
    /// Inactive renderers are included as well; Hidden also stops ground correction and the faint
    /// shrink.
    /// </summary>
    public void SetHidden(bool h)
    {
        Hidden = h;
        if (custom)
            foreach (Renderer r in custom.GetComponentsInChildren<Renderer>(true)) r.enabled = !h;
    }

    public void SetGlow(float k) { SetGlow(k, Color.white); }

    /// <summary>
    /// Writes per-renderer property blocks, so shared materials are not changed. Only active
    /// renderers are touched. k = 0 gives zero emission and a white tint; k = 1 with white gives
    /// emission power 4.
    /// </summary>
    public void SetGlow(float k, Color c)
    {
        if (!custom)
        {
            return;
        }
        if (mpb == null)
        {
            mpb = new MaterialPropertyBlock();
        }
        foreach (Renderer r in custom.GetComponentsInChildren<Renderer>())
        {
            r.GetPropertyBlock(mpb);
            mpb.SetColor("_EmColor", c * k);
            mpb.SetFloat("_EmPower", k * 4f);
            mpb.SetColor("_Color", Color.Lerp(Color.white, c * 3f, k));
            r.SetPropertyBlock(mpb);
        }
    }

    // Fire an Animator trigger on the model, if its controller has that parameter.
    public void Play(string trigger)
    {
        // The trigger is set only when the controller declares that parameter; other names do
        // nothing.
        if (customAnimator && customAnimator.parameters.Any(p => p.name == trigger))
            customAnimator.SetTrigger(trigger);
    }

    /// <summary>
    /// Can be called again for a new species: it destroys the previous instance and clears its
    /// measurements. If the body has no model transform, only the name, species and height are
    /// updated.
    /// </summary>
    public void Apply(CharacterBody b, Pokedex.Entry e, bool shiny)
    {
        body = b;
        appliedAt = Time.time;
        body.baseNameToken = shiny ? e.shinyToken : e.token;
        species = e.name;
        // The 0.2 floor keeps stride lengths in Update above zero.
        standHeight = Mathf.Max(0.2f, Pokedex.TargetHeight(e));
        // Adds NoBlink for this one species, at most once per body.
        if (e.name == "Snorlax" && body && !body.GetComponent<NoBlink>()) body.gameObject.AddComponent<NoBlink>();
        DexUi.MarkSeen(e.name);
        modelT = body.modelLocator ? body.modelLocator.modelTransform : null;
        if (!modelT)
        {
            return;
        }
        characterModel = modelT.GetComponent<CharacterModel>();
        if (!hasOriginal)
        {
            originalScale = modelT.localScale;
            hasOriginal = true;
        }

        // Destroy takes effect at the end of the frame, so the reference is cleared here to stop
        // any further use.
        if (custom) Destroy(custom);
        custom = null;
        customAnimator = null;
        customBaseSet = false;
        bottomOff = float.NaN;
        GameObject bundlePrefab = null;
        if (Pokedex.Bundle && !string.IsNullOrEmpty(e.model))
        {
            if (shiny)
            {
                bundlePrefab = Pokedex.Bundle.LoadAsset<GameObject>(e.model + "_shiny");
            }
            // Marks a shiny whose "_shiny" prefab is missing; Update then shows gold sparkles
            // instead.
            shinyNoModel = shiny && !bundlePrefab;
            if (!bundlePrefab)
            {
                bundlePrefab = Pokedex.Bundle.LoadAsset<GameObject>(e.model);
            }
        }
        if (bundlePrefab)
        {
            // Hide the original model via invisibility, not by zeroing localScale.
            modelT.localScale = originalScale;
            // Parented to the model transform without keeping world position, so it moves with the
            // body.
            custom = Instantiate(bundlePrefab, modelT, false);
            custom.transform.localPosition = Vector3.zero;
            custom.transform.localRotation = Facing;

            // Divide out the parent's lossy scale so parent_scale * local_scale ends up at the target size.
            float parentScale = Mathf.Max(0.0001f, modelT.lossyScale.x);
            // Temporary scale so bounds are measured at unit world scale before fitting.
            custom.transform.localScale = Vector3.one / parentScale;

            // Measure the instantiated model; some species are sized by their longest axis instead of height.
            float sz = 0f;
            Renderer[] cr = custom.GetComponentsInChildren<Renderer>(true);
            if (cr.Length > 0)
            {
                Bounds b3 = cr[0].bounds;
                foreach (Renderer r in cr) b3.Encapsulate(r.bounds);
                sz = Pokedex.LengthIsHeight(e.name) ? b3.size.y : Assets.BodyHeight(custom, b3.size.y);
                if (Pokedex.LengthIsHeight(e.name)) sz = Mathf.Max(b3.size.x, b3.size.y, b3.size.z);
            }
            // Example: a target height of 1.5 and a measured size of 3 give fit 0.5; with a parent
            // lossy scale of 2 the local scale is 0.25. With no usable measurement, e.scale is
            // used instead.
            float fit = sz > 0.001f ? (Pokedex.TargetHeight(e) / sz) : e.scale;
            custom.transform.localScale = Vector3.one * (fit / parentScale);
            Assets.FixMaterials(custom);

            // Measure after the scaling above and stand the model's lowest point on the feet.
            if (cr.Length > 0 && !body.isFlying)
            {
                Bounds b2 = cr[0].bounds;
                foreach (Renderer r in cr) b2.Encapsulate(r.bounds);
                // True lowest vertex (skinned too), falling back to the bounds if it is out of range.
                float trueMin = Assets.TrueMinY(custom, b2.min.y);
                // A TrueMinY result below the bounds by more than 0.01, or above their top, is
                // replaced by the bounds minimum.
                if (trueMin < b2.min.y - 0.01f || trueMin > b2.max.y) trueMin = b2.min.y;
                // Lifts the prefab so its lowest point sits at foot height, then records that
                // offset for LateUpdate.
                custom.transform.position += Vector3.up * (body.footPosition.y - trueMin);
                bottomOff = body.footPosition.y - custom.transform.position.y;
            }
            // The local offset after grounding is what the model follows while flying.
            customLocal = custom.transform.localPosition;
            smInit = false;

            customAnimator = custom.GetComponentInChildren<Animator>();
            // An Animator without a Speed parameter is dropped, so the model uses the scripted bob
            // path in Update.
            if (customAnimator && !customAnimator.parameters.Any(p => p.name == "Speed"))
            {
                customAnimator = null;
            }
            if (customAnimator)
            {
                // Keep animating when the mesh is off-screen, and no root motion.
                customAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                customAnimator.applyRootMotion = false;
            }
            // Models with a "Flying" parameter switch to their flying clip while the body is flying.
            hasFlyAnim = customAnimator && customAnimator.parameters.Any(p => p.name == "Flying");

            // Hides the original model by raising invisibilityCount, once per hiding.
            if (characterModel && !hidingOriginal)
            {
                characterModel.invisibilityCount++;
                hidingOriginal = true;
            }
        }
        else
        {
            // No bundle model: fall back to scaling the original model.
            if (characterModel && hidingOriginal)
            {
                // Releases the increment taken earlier, so the original model can show again when
                // there is no prefab.
                characterModel.invisibilityCount--;
                hidingOriginal = false;
            }
            // The fallback scales from the captured original, so repeated Apply calls do not
            // multiply.
            modelT.localScale = originalScale * e.scale;
        }

        // Resetting lastPos keeps the first Update from reading the body's move as a speed spike.
        lastPos = transform.position;
    }

    void Update()
    {
        // Only horizontal movement counts, so falling or jumping does not drive the walk
        // animation.
        Vector3 delta = transform.position - lastPos;
        delta.y = 0f;
        lastPos = transform.position;
        float rawSpeed = Time.deltaTime > 0f ? delta.magnitude / Time.deltaTime : 0f;
        // The speed is eased with factor dt*8, about 0.13 per frame at 60 fps, to damp jitter.
        smoothSpeed = Mathf.Lerp(smoothSpeed, rawSpeed, Time.deltaTime * 8f);

        // Faint sequence: from the first dead frame, wait 0.9 s, then shrink to nothing over 0.35
        // s and hide.
        if (custom && body && body.healthComponent && !body.healthComponent.alive)
        {
            if (faintAt < 0f)
            {
                faintAt = Time.time;
                // The scale at death is what the shrink scales down from.
                faintScale = custom.transform.localScale;
                if (!customAnimator)
                {
                    // Without an animator the model is tipped 80 degrees about z as a scripted
                    // fall.
                    custom.transform.localRotation = Facing * Quaternion.Euler(0f, 0f, 80f);
                }
            }
            float elapsed = Time.time - faintAt;
            if (elapsed > 0.9f && !Hidden)
            {
                // Example: 1.075 s after fainting, k = 0.5 and the model is at half of faintScale.
                float k = Mathf.Clamp01((elapsed - 0.9f) / 0.35f);
                custom.transform.localScale = faintScale * (1f - k);
                // The burst fires once, because the model is then Hidden and this block stops
                // running.
                if (k >= 1f) { SetHidden(true); MoveFx.Burst(body.corePosition, Color.white, new Color(1f, 1f, 1f, 0f), 10, 2.5f, 0.3f, 0.4f, "glow", 0f, true); }
            }
            if (!customAnimator) return; // no animator: keep the scripted tip-over
        }

        if (shinyNoModel && body && Time.time > nextSparkle)
        {
            // A shiny with no dedicated shiny model: a small gold sparkle so it is still recognisable.
            nextSparkle = Time.time + 2.5f;
            MoveFx.Burst(body.corePosition + Vector3.up * body.radius, new Color(1f, 0.95f, 0.6f), Color.white, 6, 2f, 0.35f, 0.7f, "star", 0f, true);
        }

        if (customAnimator)
        {
            // Drive the model's own locomotion blend from the movement speed. Below ~30% of the walk
            // speed it idles, then walks, then runs; above run speed the playback rate goes up.
            float walk = Species.WalkStride(species) * standHeight;
            float run = Mathf.Max(walk * 1.5f, Species.RunStride(species) * standHeight);
            float s = smoothSpeed;
            float speedParam;
            float speedMul = 1f;
            if (s < walk * 0.3f) { speedParam = 0f; }
            else if (s < walk) { speedParam = 2.5f * s / walk; speedMul = Mathf.Clamp(s / walk, 0.6f, 1.6f); }
            else if (s < run) { speedParam = Mathf.Lerp(2.5f, 9f, (s - walk) / (run - walk)); }
            else { speedParam = 9f; speedMul = Mathf.Clamp(s / run, 1f, 3.2f); }
            // A species with a flying clip uses it for the whole flight, with its speed parameter kept in the clip's range.
            if (hasFlyAnim)
            {
                bool flying = body && body.isFlying;
                customAnimator.SetBool("Flying", flying);
                // In flight, Speed is speed divided by the walk stride (at least 0.5), clamped to
                // 0 to 2.5, and the rate is left at 1.
                if (flying) { speedParam = Mathf.Clamp(s / Mathf.Max(0.5f, walk), 0f, 2.5f); speedMul = 1f; }
            }

            customAnimator.SetFloat("Speed", speedParam);

            // Playback rate only follows speed in the Move state.
            if (fainted || !customAnimator.GetCurrentAnimatorStateInfo(0).IsName("Move"))
            {
                speedMul = 1f;
            }

            // The playback rate is eased toward its target so state changes do not jump the clip
            // speed.
            customAnimator.speed = Mathf.Lerp(customAnimator.speed, speedMul, Time.deltaTime * 10f);
            HealthComponent hc = body ? body.healthComponent : null;
            if (hc)
            {
                // Fainting is latched once, and Faint fires a single time.
                if (!hc.alive && !fainted)
                {
                    fainted = true;
                    customAnimator.SetBool("Fainted", true);
                    Play("Faint");
                }
                // A flinch needs a drop of more than 4% of full health since the last frame, and
                // it fires at most every 1.5 s; a lastHealth of -1 skips the first frame.
                if (lastHealth >= 0f && hc.health < lastHealth - (hc.fullHealth * 0.04f) && Time.time > nextFlinch && hc.alive)
                {
                    nextFlinch = Time.time + 1.5f;
                    Play("Damage");
                }
                lastHealth = hc.health;
            }
            return;
        }

        if (!custom)
        {
            return;
        }

        // The scripted path's base pose is captured on its first frame after Apply, because Apply
        // clears customBaseSet.
        if (!customBaseSet)
        {
            customBasePos = custom.transform.localPosition;
            customBaseScale = custom.transform.localScale;
            customBaseSet = true;
        }

        // Movement reaches full strength at 6 units/s; bob and sway scale with it, while breathing
        // fades in only when idle.
        float movingness = Mathf.Clamp01(smoothSpeed / 6f);
        walkCycle += Time.deltaTime * Mathf.Lerp(2f, 14f, movingness);
        float bob = Mathf.Abs(Mathf.Sin(walkCycle)) * 0.25f * movingness;
        float breath = Mathf.Sin(Time.time * 2.5f) * 0.02f * (1f - movingness);
        // The world-space bob is divided by lossy scale to turn it into a local offset.
        custom.transform.localPosition = customBasePos + Vector3.up * bob / Mathf.Max(0.0001f, transform.lossyScale.y);
        custom.transform.localRotation = Facing * Quaternion.Euler(0f, 0f, Mathf.Sin(walkCycle) * 10f * movingness);
        // Breathing stretches y by up to 2% while x and z shrink by half as much.
        custom.transform.localScale = new Vector3(
            customBaseScale.x * (1f - breath * 0.5f),
            customBaseScale.y * (1f + breath),
            customBaseScale.z * (1f - breath * 0.5f));
    }
}

// Keeps the body's utility skill out of stock, checked every quarter second.
public class NoBlink : MonoBehaviour
{
    /// <summary>
    /// Taken from the same GameObject in Awake.
    /// </summary>
    CharacterBody body;
    float t;
    void Awake() { body = GetComponent<CharacterBody>(); }

    void FixedUpdate()
    {
        // t counts down by fixed steps, and the check runs only once it reaches zero, so stocks
        // are stripped at most every 0.25 s.
        if (!body || !body.skillLocator || (t -= Time.fixedDeltaTime) > 0) return;
        t = 0.25f;
        GenericSkill u = body.skillLocator.utility;
        if (u && u.stock > 0) u.RemoveAllStocks();
    }
}

// Tiny offscreen renders of creatures for the evolution window.
// One shared camera/light on an otherwise unused layer, rendered into a RenderTexture and read back.
public static class Portraits
{
    /// <summary>
    /// Square portrait size in pixels; Layer is the only layer both the camera and the light see.
    /// </summary>
    const int Size = 128;
    const int Layer = 31;
    static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();
    /// <summary>
    /// Keys already queued or rendered; it is never cleared, so each key is rendered at most once.
    /// </summary>
    static readonly HashSet<string> queued = new HashSet<string>();
    static readonly Queue<string> pending = new Queue<string>();
    static Camera cam;
    static Light light;
    static RenderTexture rt;

    // Returns from cache, or queues a render and returns null this frame (caller draws a
    // placeholder). Renders are spread over frames, one per Tick.
    public static Texture2D Get(string dex, bool shiny)
    {
        if (string.IsNullOrEmpty(dex))
        {
            return null;
        }
        // A trailing "*" marks shiny, so both versions of a species are cached separately.
        string key = dex + (shiny ? "*" : "");
        if (cache.TryGetValue(key, out Texture2D t))
        {
            return t;
        }
        if (queued.Add(key))
        {
            pending.Enqueue(key);
        }
        return null;
    }

    public static void Tick()
    {
        if (pending.Count == 0)
        {
            return;
        }
        string key = pending.Dequeue();
        Texture2D t = null;
        // A thrown render is logged, and a null result is still cached.
        try { t = Render(key.TrimEnd('*'), key.EndsWith("*")); }
        catch (Exception e) { Plugin.Log.LogWarning("Portrait for " + key + " failed: " + e.Message); }
        cache[key] = t; // null caches the "no art" result so we don't retry every frame
    }

    static Texture2D Render(string dex, bool shiny)
    {
        Pokedex.Entry e = Pokedex.Get(dex);
        if (e == null || !Pokedex.Bundle || string.IsNullOrEmpty(e.model))
        {
            return null;
        }
        // A shiny request falls back to the normal prefab when no "_shiny" variant exists.
        GameObject prefab = shiny ? Pokedex.Bundle.LoadAsset<GameObject>(e.model + "_shiny") : null;
        if (!prefab)
        {
            prefab = Pokedex.Bundle.LoadAsset<GameObject>(e.model);
        }
        if (!prefab)
        {
            return null;
        }
        // Camera, light and texture are created once and survive scene loads; the camera stays
        // disabled, so it draws only on an explicit Render.
        if (!cam)
        {
            GameObject c = new GameObject("PokeTrainerPortraitCam");
            UnityEngine.Object.DontDestroyOnLoad(c);
            cam = c.AddComponent<Camera>();
            cam.enabled = false;
            cam.orthographic = true;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            cam.cullingMask = 1 << Layer;
            cam.nearClipPlane = 0.01f;
            cam.farClipPlane = 200f;
            GameObject l = new GameObject("PokeTrainerPortraitLight");
            UnityEngine.Object.DontDestroyOnLoad(l);
            light = l.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = 1.3f;
            light.cullingMask = 1 << Layer;
            rt = new RenderTexture(Size, Size, 16, RenderTextureFormat.ARGB32);
        }
        // The instance is placed far below the scene.
        Vector3 park = new Vector3(0f, -9000f, 0f);
        GameObject inst = UnityEngine.Object.Instantiate(prefab, park, Quaternion.Euler(0f, -20f, 0f));
        try
        {
            Assets.FixMaterials(inst);
            foreach (Transform t in inst.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = Layer;
            }
            Renderer[] rs = inst.GetComponentsInChildren<Renderer>(true);
            if (rs.Length == 0)
            {
                return null;
            }
            Bounds b = rs[0].bounds;
            foreach (Renderer r in rs) b.Encapsulate(r.bounds);
            // A 0.55 factor leaves 10% margin; bounds 2 wide and 1 tall give an orthographic size
            // of 1.1.
            float half = Mathf.Max(b.size.x, b.size.y) * 0.55f;
            cam.orthographicSize = Mathf.Max(0.05f, half);
            // The camera sits on the -z side, looking along +z, at least 5 units back.
            cam.transform.position = b.center + new Vector3(0f, 0f, -Mathf.Max(5f, b.size.z * 2f));
            cam.transform.rotation = Quaternion.identity;
            light.transform.rotation = Quaternion.Euler(35f, -25f, 0f);
            light.transform.position = cam.transform.position;
            cam.targetTexture = rt;
            cam.Render();
            // The previous active RenderTexture is restored after ReadPixels.
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            Texture2D t2 = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            t2.ReadPixels(new Rect(0f, 0f, Size, Size), 0, 0);
            t2.Apply();
            RenderTexture.active = prev;
            cam.targetTexture = null;
            return t2;
        }
        finally
        {
            // Runs on every exit, including the early null return and exceptions, so no instance
            // is left behind.
            UnityEngine.Object.DestroyImmediate(inst);
        }
    }
}

// Optional: icons and effects from a different mod's asset bundle, if that mod is installed.
public static class GarterioArt
{
    /// <summary>
    /// The lookup is tried only once; if it fails, bundle stays null for the rest of the session.
    /// </summary>
    static bool tried;
    static UnityEngine.AssetBundle bundle;
    static readonly Dictionary<string, UnityEngine.Sprite> sprites = new Dictionary<string, UnityEngine.Sprite>();

    public static UnityEngine.AssetBundle Bundle
    {
        get
        {
            if (tried) { return bundle; }
            tried = true;
            try
            {
                // Reflection by assembly-qualified name; if that assembly is not loaded, t is null
                // and the chain yields null.
                Type t = Type.GetType("PokemonTrainer.Assets, PokemonTrainer");
                bundle = t?.GetField("MainAssetBundle", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as UnityEngine.AssetBundle;
                if (bundle) { Plugin.Log.LogInfo("Borrowing UI art from Garterio's Pokemon Trainer."); }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Couldn't read Garterio's assets: " + e.Message); }
            return bundle;
        }
    }

    public static UnityEngine.Sprite Sprite(string name)
    {
        // Misses are cached as null too, so a missing sprite is looked up only once.
        if (sprites.TryGetValue(name, out UnityEngine.Sprite s)) { return s; }
        s = Bundle ? Bundle.LoadAsset<UnityEngine.Sprite>(name) : null;
        sprites[name] = s;
        return s;
    }

    // Their attribute icons are keyed by lower-case type name; Electric is "thunder".
    public static UnityEngine.Sprite TypeIcon(string type)
    {
        if (string.IsNullOrEmpty(type)) { return null; }
        string t = type.ToLowerInvariant();
        if (t == "electric") { t = "thunder"; }
        return Sprite("icon_attribute_" + t);
    }

    // The other mod's spawn effect prefab, if it is present.
    public static UnityEngine.GameObject SpawnEffect(bool shiny)
    {
        try
        {
            Type t = Type.GetType("PokemonTrainer.Prefabs, PokemonTrainer");
            // Looked up by reflection on every call, with no caching.
            return t?.GetField(shiny ? "spawnEffectShiny" : "spawnEffect", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(null) as UnityEngine.GameObject;
        }
        catch { return null; }
    }

    // Draw a sprite scaled into a rect, tinted.
    public static void Draw(UnityEngine.Rect r, UnityEngine.Sprite s, UnityEngine.Color tint)
    {
        if (!s || !s.texture) { return; }
        UnityEngine.Rect tr = s.textureRect;
        UnityEngine.Texture2D tx = s.texture;
        // Converts the sprite's pixel rect to 0–1 UVs; x 64 and width 32 on a 256-wide texture
        // give 0.25 and 0.125.
        UnityEngine.Rect uv = new UnityEngine.Rect(tr.x / tx.width, tr.y / tx.height, tr.width / tx.width, tr.height / tx.height);
        // GUI.color is global, so it is restored after the tinted draw.
        UnityEngine.Color old = UnityEngine.GUI.color;
        UnityEngine.GUI.color = tint;
        UnityEngine.GUI.DrawTextureWithTexCoords(r, tx, uv);
        UnityEngine.GUI.color = old;
    }
}
