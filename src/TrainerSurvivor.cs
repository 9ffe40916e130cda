/*
 * Builds and registers the playable Trainer survivor. Init clones a body and a menu display,
 * taking them from Garterio's Pokemon Trainer mod when it is loaded and a matching asset is found,
 * or from the stock Commando otherwise. It then sets stats and scale, replaces the four skill
 * slots with single-variant families built by MakeSkill and SetSkill, hooks deaths to play the
 * Blackout coroutine, and registers the survivor and its text. BodyPrefab and DisplayPrefab are
 * shared static state and stay null until Init runs, so IsTrainer and IsTrainerBody return false
 * before then. LoadTex supplies embedded portraits and icons, and DisplaySizeGuard caps the menu
 * model's height during its first frames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace PokeTrainer;

public static class TrainerSurvivor
{
    /// <summary>
    /// The registered body clone; IsTrainer and IsTrainerBody compare against it, so it must be
    /// assigned before either can return true.
    /// </summary>
    public static GameObject BodyPrefab;
    public static GameObject DisplayPrefab;
    public static SurvivorDef Survivor;
    /// <summary>
    /// BepInEx plugin GUID looked up in the chainloader to detect the other mod.
    /// </summary>
    public const string GarterioGuid = "com.Garterio.PokemonTrainer";

    // True when the master spawns the Trainer body.
    public static bool IsTrainer(CharacterMaster m)
        => m && BodyPrefab && m.bodyPrefab == BodyPrefab;


    // On death the model freezes, then shrinks away over half a second and is hidden. The local player gets a banner.
    static IEnumerator Blackout(CharacterBody body)
    {
        // With no model, for example when the body is already gone, the coroutine ends without any
        // effect or banner.
        var model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
        if (!model)
        {
            yield break;
        }

        var anim = model.GetComponent<Animator>();
        if (anim)
        {
            // Speed 0 holds the death pose while the model is squashed.
            anim.speed = 0f;
        }

        // The scale is captured before the pause, so the shrink is always relative to the model's
        // size at death.
        var start = model.localScale;
        yield return new WaitForSeconds(0.35f);
        // Runs for about half a second of frame time; the model check stops the loop if the model
        // is destroyed partway through.
        for (var t = 0f; t < 0.5f && model; t += Time.deltaTime)
        {
            // k falls from 1 to 0; at t = 0.25 it is 0.5, so height becomes 50% and width and
            // depth 80%, and at the end height nears 0 while width and depth near 60%, flattening
            // the model.
            var k = 1f - t / 0.5f;
            model.localScale = new Vector3(start.x * (0.6f + 0.4f * k), start.y * k, start.z * (0.6f + 0.4f * k));
            yield return null;
        }

        if (model)
        {
            // The loop ends before k reaches exactly 0, so the model is hidden to remove the last
            // sliver.
            model.gameObject.SetActive(false);
        }

        // Only the client whose own first local player died sees the banner; other players' deaths
        // play the shrink without it.
        if (body && body == LocalUserManager.GetFirstLocalUser()?.cachedBody)
        {
            Hud.Banner("You blacked out!", new Color(1f, 0.55f, 0.45f), 3f);
        }
    }

    /// <summary>
    /// Compares body catalog indices, so it matches live instances of the clone, while IsTrainer
    /// checks the master's prefab instead.
    /// </summary>
    public static bool IsTrainerBody(CharacterBody b) => b && BodyPrefab && b.bodyIndex == BodyCatalog.FindBodyIndex(BodyPrefab);

    public static void Init()
    {
        // The body and display come from Garterio's Pokemon Trainer mod when it is installed and enabled; otherwise the stock Commando is cloned.
        var commandoBody = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab").WaitForCompletion();
        // Both sources start as Commando, and later comparisons against these two decide whether
        // the other mod's model is in use.
        var commandoDisplay = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoDisplay.prefab").WaitForCompletion();
        var srcBody = commandoBody;
        var srcDisp = commandoDisplay;
        System.Reflection.Assembly foreign = null;
        // All three conditions must hold: the config toggle is on, the plugin is loaded, and it
        // has a live instance.
        if (Plugin.UseGarterioModel.Value && BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(GarterioGuid, out var garterio) && garterio.Instance)
        {
            // The other mod's assembly identifies its components for StripForeign.
            foreign = garterio.Instance.GetType().Assembly;
            // His body and display templates are found by name; his own behaviours are stripped from the clones below.
            var garterioBody = Resources.FindObjectsOfTypeAll<CharacterBody>()
                .FirstOrDefault(b => b.GetType() == typeof(CharacterBody) && b.name.Contains("Trainer") && !b.name.StartsWith("PokeTrainer") && b.GetComponent<SkillLocator>() && b.GetComponent<ModelLocator>());
            // Names starting with PokeTrainer are excluded so this mod's own clones are never
            // picked as the source.
            var garterioDisplay = Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(g => g.name.Contains("Trainer") && g.name.Contains("Display") && !g.name.StartsWith("PokeTrainer"));
            if (garterioBody)
            {
                srcBody = garterioBody.gameObject;
                // The other mod's display is taken only when its body was found too; otherwise
                // both stay Commando.
                if (garterioDisplay)
                {
                    srcDisp = garterioDisplay;
                }

                Plugin.Log.LogInfo("Using the trainer model from Garterio's Pokemon Trainer (" + garterioBody.name + ").");
            }
            else
            {
                // Both sources remain Commando here, so no stripping, skin rebuild or skin fix is
                // applied.
                Plugin.Log.LogWarning("Garterio's Pokemon Trainer is installed but its body wasn't found yet; using the placeholder model.");
            }
        }

        BodyPrefab = PrefabAPI.InstantiateClone(srcBody, "PokeTrainerBody", true);
        // When foreign is null, StripForeign returns without doing anything.
        if (srcBody != commandoBody) { StripForeign(BodyPrefab, foreign); }
        var body = BodyPrefab.GetComponent<CharacterBody>();
        body.baseNameToken = "POKETRAINER_NAME";
        body.subtitleNameToken = "POKETRAINER_SUBTITLE";
        // This color is reused as the survivor's primary color further down.
        body.bodyColor = new Color(0.95f, 0.3f, 0.25f);
        // Only the plain Commando model gets the bundled portrait.
        if (srcBody == commandoBody)
        {
            // LoadTex returns null when portrait.png is missing or unreadable, leaving the source
            // portrait in place.
            var portrait = LoadTex("portrait.png");
            if (portrait)
            {
                body.portraitIcon = portrait;
            }
        }
        // Stats grow per level; for example, at level 3 max health is 115 + 2 × 34 = 183 and
        // damage is 12 + 2 × 2.4 = 16.8.
        body.baseMaxHealth = 115f;
        body.levelMaxHealth = 34f;
        body.baseArmor = 0f;
        body.baseRegen = 1f;
        body.levelRegen = 0.2f;
        body.baseDamage = 12f;
        body.levelDamage = 2.4f;

        var ml = BodyPrefab.GetComponent<ModelLocator>();
        if (ml && ml.modelTransform)
        {
            // For the body only the model transform is scaled; for example, a TrainerSize of 0.8
            // gives 80% of the source model's size.
            ml.modelTransform.localScale *= Plugin.TrainerSize.Value;
        }

        DisplayPrefab = PrefabAPI.InstantiateClone(srcDisp, "PokeTrainerDisplay", false);
        if (srcDisp != commandoDisplay) { StripForeign(DisplayPrefab, foreign); }
        // The display is scaled at its root, and DisplaySizeGuard later scales that same root
        // again if needed.
        DisplayPrefab.transform.localScale *= Plugin.TrainerSize.Value;
        // The guard keeps the display at the configured size while its renderers load.
        DisplayPrefab.AddComponent<DisplaySizeGuard>();
        // With his model, the skins are rebuilt and both prefabs get the skin fix.
        if (srcDisp != commandoDisplay)
        {
            // Runs after StripForeign, so the rebuild works on clones already cleared of the other
            // mod's behaviours.
            SkinRebuild.Run(BodyPrefab, DisplayPrefab);
            SkinFix.AddTo(DisplayPrefab);
            SkinFix.AddTo(BodyPrefab);
        }
        // No ragdoll: the death is the blackout shrink instead.
        foreach (var rd in BodyPrefab.GetComponentsInChildren<RagdollController>(true))
        {
            // The search includes inactive children, and each ragdoll is removed from the prefab
            // at once.
            UnityEngine.Object.DestroyImmediate(rd);
        }

        // When a trainer body dies, play the blackout.
        On.EntityStates.GenericCharacterDeath.OnEnter += (orig, self) =>
        {
            // The original death state runs first; any exception from the blackout start is
            // swallowed so death handling still completes.
            orig(self);
            // The coroutine runs on the plugin object, not on the dying body, which is why
            // Blackout re-checks the body and model after each wait.
            try { if (self.characterBody && IsTrainerBody(self.characterBody)) { Plugin.Instance.StartCoroutine(Blackout(self.characterBody)); } } catch { /* cosmetic */ }
        };

        // SetSkill writes straight into these four slots, so each of them must exist on the source
        // prefab.
        var skills = BodyPrefab.GetComponent<SkillLocator>();
        // Zero cooldown and isPrimary true, so holding the key keeps re-activating it.
        SetSkill(skills.primary, MakeSkill<SkillStates.MarkTarget>("TARGET", "Target", "Point at an enemy and your <style=cIsDamage>Pokémon</style> goes after it. With nothing marked, it <style=cIsUtility>sticks by you</style> and hits whatever hits you.", 0f, 1, "Weapon", InterruptPriority.Any, true));
        SetSkill(skills.secondary, MakeSkill<SkillStates.ThrowBall>("THROWBALL", "Throw Ball", "Throw a ball at a <style=cIsUtility>wild Pokémon</style> in front of you. Tap to throw at the best one ahead, hold to aim. Dizzy, sleeping or paralyzed Pokémon are <style=cIsDamage>much easier</style> to catch.", 1.5f, 1, "Weapon", InterruptPriority.Skill, false));
        // Two charges on the Body state machine, so a dash can run while a Weapon-machine skill is
        // active.
        var dashDef = MakeSkill<SkillStates.Dash>("DASH", "Dash", "Dash a short way in the direction you're moving. <style=cIsUtility>2 charges</style>.", 3f, 2, "Body", InterruptPriority.PrioritySkill, false);
        // Replaces the icon_dash.png that MakeSkill tried to load with icon_command.png when that
        // resource exists.
        var dashIcon = LoadTex("icon_command.png");
        if (dashIcon)
        {
            dashDef.icon = Sprite.Create(dashIcon, new Rect(0, 0, dashIcon.width, dashIcon.height), new Vector2(0.5f, 0.5f));
        }

        // These override MakeSkill's defaults, so dashing keeps sprinting and does not count as a
        // combat action.
        dashDef.cancelSprintingOnActivation = false;
        dashDef.isCombatSkill = false;
        SetSkill(skills.utility, dashDef);
        SetSkill(skills.special, MakeSkill<SkillStates.Swap>("SWAP", "Go!", "Send out the Pokémon picked in your party bar, or call back the one that's out. Your Pokémon <style=cIsUtility>use your items</style> too.", 2f, 1, "Weapon", InterruptPriority.Skill, false));

        // Matches the passive's "twice the speed" text below.
        body.sprintingSpeedMultiplier = 2f;

        // Only GenericSkill components on the root object are checked; any slot besides the four
        // assigned ones is removed.
        foreach (var extra in BodyPrefab.GetComponents<GenericSkill>())
        {
            if (extra != skills.primary && extra != skills.secondary && extra != skills.utility && extra != skills.special)
            {
                UnityEngine.Object.DestroyImmediate(extra);
            }
        }

        // The source prefab's passive icon is kept; only the text tokens are replaced.
        skills.passiveSkill = new SkillLocator.PassiveSkill
        {
            enabled = true,
            skillNameToken = "POKETRAINER_PASSIVE_NAME",
            skillDescriptionToken = "POKETRAINER_PASSIVE_DESC",
            icon = skills.passiveSkill.icon,
        };
        R2API.LanguageAPI.Add("POKETRAINER_PASSIVE_NAME", "Running Shoes");
        R2API.LanguageAPI.Add("POKETRAINER_PASSIVE_DESC", "<style=cIsUtility>Sprint</style> at twice the speed. Trainers may not fight, but they can sure run.");

        Survivor = ScriptableObject.CreateInstance<SurvivorDef>();
        Survivor.name = "PokeTrainer";
        Survivor.bodyPrefab = BodyPrefab;
        Survivor.displayPrefab = DisplayPrefab;
        Survivor.displayNameToken = "POKETRAINER_NAME";
        Survivor.descriptionToken = "POKETRAINER_DESC";
        Survivor.outroFlavorToken = "POKETRAINER_OUTRO";
        Survivor.mainEndingEscapeFailureFlavorToken = "POKETRAINER_FAIL";
        Survivor.primaryColor = body.bodyColor;
        // A sort key for the character select list, where lower values appear earlier.
        Survivor.desiredSortPosition = 0.5f;

        // The body is added before the survivor def that references it.
        R2API.ContentAddition.AddBody(BodyPrefab);
        R2API.ContentAddition.AddSurvivorDef(Survivor);
        R2API.LanguageAPI.Add("POKETRAINER_NAME", "Pokémon Master");
        R2API.LanguageAPI.Add("POKETRAINER_SUBTITLE", "Pokémon Trainer");
        R2API.LanguageAPI.Add("POKETRAINER_OUTRO", "..and so the Trainer left, party in tow, already arguing with their partner about the next town.");
        R2API.LanguageAPI.Add("POKETRAINER_FAIL", "..and so the Trainer blacked out, and somewhere a Pokémon Center chimed for nobody.");
        R2API.LanguageAPI.Add("POKETRAINER_DESC", "A kid with a cap, a backpack and zero combat training. Trainers don't fight. Their Pokémon do, and they get a lot stronger than any Trainer ever will. Pick your look under Skins." +
            "<color=#CCD3E0>" +
            "\n\n< ! > Pokémon you store in Bill's PC during a run are kept for good. Next time, pick one from the <color=#FFD24D>PC box</color> on this screen to start with it at Lv. 5, or leave it empty for Oak's starters." +
            "\n\n< ! > Wild Pokémon live in tall grass. Walk in and something will jump out. Knock it dizzy, then throw a ball." +
            "\n\n< ! > Your team levels up, evolves and uses your items. Swap them out to play the type matchups. Super effective hits do double damage." +
            "\n\n< ! > Land enough hits and the finisher meter fills. Cash it in for one huge move." +
            "\n\n< ! > Some flying Pokémon will carry you. Stock up on balls at the Poké Mart, heal at the Pokémon Center, and use Bill's PC next door to sort your boxes." +
            "\n\n< ! > Every run hides one legendary. Oak will let you know when he picks it up on his scanner." +
            "</color>\n");
    }

    // Textures ship as embedded resources.
    public static Texture2D LoadTex(string file)
    {
        try
        {
            // The manifest name is "PokeTrainer." plus the file name, for example
            // "PokeTrainer.icon_dash.png" for the dash skill.
            using var s = typeof(TrainerSurvivor).Assembly.GetManifestResourceStream("PokeTrainer." + file);
            if (s == null)
            {
                // A missing resource returns null without logging.
                return null;
            }

            var ms = new MemoryStream();
            s.CopyTo(ms);
            // The 2×2 size is only a placeholder; LoadImage resizes the texture to the decoded
            // image.
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // Data that cannot be decoded yields null rather than a blank texture.
            return t.LoadImage(ms.ToArray()) ? t : null;
        }
        catch (Exception e)
        {
            // Any exception is logged and turned into null, so callers only need a null check.
            Plugin.Log.LogWarning("Texture " + file + " failed: " + e.Message);
            return null;
        }
    }

    // Removes every behaviour from the given assembly, so the clone doesn't carry another mod's components.
    static void StripForeign(GameObject go, Assembly asm)
    {
        if (asm == null)
        {
            return;
        }

        // The sweep runs three times, so a component that survived one pass gets another attempt.
        for (var pass = 0; pass < 3; pass++)
        {
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // The array is taken before destroying, so entries already destroyed earlier in
                // the same pass fail the null check and are skipped.
                if (mb && mb.GetType().Assembly == asm)
                {
                    UnityEngine.Object.DestroyImmediate(mb);
                }
            }
        }
    }

    /// <summary>
    /// Builds, localizes and registers one skill definition whose activation enters state T on the
    /// named state machine.
    /// </summary>
    static SkillDef MakeSkill<T>(string id, string name, string desc, float cooldown, int stock, string machine, InterruptPriority prio, bool isPrimary) where T : EntityState
    {
        // The state type is registered so it can be used as the skill's activation state.
        ContentAddition.AddEntityState<T>(out _);
        var def = ScriptableObject.CreateInstance<SkillDef>();
        // For id "DASH" this gives POKETRAINER_DASH, tokens POKETRAINER_DASH_NAME and
        // POKETRAINER_DASH_DESC, and icon file icon_dash.png.
        def.skillName = "POKETRAINER_" + id;
        def.name = def.skillName;
        def.skillNameToken = def.skillName + "_NAME";
        def.skillDescriptionToken = def.skillName + "_DESC";
        def.activationState = new SerializableEntityStateType(typeof(T));
        def.activationStateMachineName = machine;
        def.baseRechargeInterval = cooldown;
        def.baseMaxStock = stock;
        // Each recharge restores one charge; for the dash this means stock 2 with one charge back
        // every 3 seconds.
        def.rechargeStock = 1;
        def.requiredStock = 1;
        def.stockToConsume = 1;
        // The cooldown starts when the skill is used, not when its state ends.
        def.beginSkillCooldownOnSkillEnd = false;
        def.canceledFromSprinting = false;
        def.cancelSprintingOnActivation = true;
        def.isCombatSkill = true;
        // Only the primary can repeat while the key is held; every other skill needs a fresh
        // press.
        def.mustKeyPress = !isPrimary;
        def.interruptPriority = prio;
        // Assigning the skill fills all charges at once.
        def.fullRestockOnAssign = true;
        var tex = LoadTex("icon_" + id.ToLowerInvariant() + ".png");
        if (tex)
        {
            def.icon = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }

        R2API.LanguageAPI.Add(def.skillNameToken, name);
        R2API.LanguageAPI.Add(def.skillDescriptionToken, desc);
        ContentAddition.AddSkillDef(def);
        return def;
    }

    // A skill that never has enough stock to activate, shown as a passive.
    static SkillDef MakePassive(string id, string name, string desc)
    {
        var def = ScriptableObject.CreateInstance<SkillDef>();
        def.skillName = "POKETRAINER_" + id;
        def.name = def.skillName;
        def.skillNameToken = def.skillName + "_NAME";
        def.skillDescriptionToken = def.skillName + "_DESC";
        // Activation would only enter Idle on the Body machine, but the stock rules below keep it
        // from activating.
        def.activationState = new SerializableEntityStateType(typeof(Idle));
        def.activationStateMachineName = "Body";
        def.baseMaxStock = 1;
        def.rechargeStock = 0;
        // Required stock of 99 is above the maximum of 1, and recharge adds 0, so activation can
        // never succeed.
        def.requiredStock = 99;
        def.stockToConsume = 0;
        def.isCombatSkill = false;
        def.mustKeyPress = true;
        var tex = LoadTex("icon_" + id.ToLowerInvariant() + ".png");
        if (tex)
        {
            def.icon = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }

        R2API.LanguageAPI.Add(def.skillNameToken, name);
        R2API.LanguageAPI.Add(def.skillDescriptionToken, desc);
        ContentAddition.AddSkillDef(def);
        return def;
    }

    /// <summary>
    /// Looked up once, as a public or non-public instance field of GenericSkill.
    /// </summary>
    static readonly System.Reflection.FieldInfo SkillFamilyField = typeof(GenericSkill).GetField("_skillFamily", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);

    static void SetSkill(GenericSkill slot, SkillDef def)
    {
        // Each slot gets its own single-variant family, set through the private field.
        var family = ScriptableObject.CreateInstance<SkillFamily>();
        // For example, POKETRAINER_SWAP becomes POKETRAINER_SWAP_FAMILY.
        family.name = def.skillName + "_FAMILY";
        // A single variant means the loadout screen offers no alternatives for the slot.
        family.variants = new[] { new SkillFamily.Variant { skillDef = def, viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false) } };
        SkillFamilyField.SetValue(slot, family);
        // Each new family is registered with the content system after being assigned.
        ContentAddition.AddSkillFamily(family);
    }

    // For its first 90 frames, shrinks the display whenever its renderers stand taller than the configured size allows.
    public class DisplaySizeGuard : MonoBehaviour
    {
        /// <summary>
        /// Counts the LateUpdate calls since the component started running.
        /// </summary>
        int frames;

        void LateUpdate()
        {
            // After 90 frames, about 1.5 seconds at 60 fps, the guard turns itself off for good.
            if (++frames > 90)
            {
                enabled = false;
                return;
            }

            // Particle renderers are left out of the bounds.
            var rs = GetComponentsInChildren<Renderer>();
            // Frames with no renderers still count toward the 90.
            if (rs.Length == 0)
            {
                return;
            }

            // Bounds start from the first qualifying renderer, since encapsulating into a default
            // Bounds would also pull in the world origin.
            Bounds b = default;
            var any = false;
            foreach (var r in rs)
            {
                if (r.enabled && !(r is ParticleSystemRenderer))
                {
                    if (!any)
                    {
                        b = r.bounds;
                        any = true;
                    }
                    else
                    {
                        b.Encapsulate(r.bounds);
                    }
                }
            }

            if (!any)
            {
                return;
            }

            // With TrainerSize 1, want is 1.75 and hi is 2.0125; a 2.5-tall model is scaled by 0.7
            // and measures about 1.75 the next frame.
            var want = 1.75f * Plugin.TrainerSize.Value;
            var hi = want * 1.15f;
            if (b.size.y > hi)
            {
                // The correction multiplies the current scale, so it stacks with the TrainerSize
                // scaling already applied to the display.
                transform.localScale *= want / b.size.y;
            }

            // The measured height, capped at hi, is written every frame until the guard turns off.
            Pokedex.AshUnits = Mathf.Min(b.size.y, hi);
        }
    }
}
