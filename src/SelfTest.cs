/*
 * Runs a host-only self-test inside a live run and logs a PASS or FAIL line for each check. Start
 * checks for an active server and a run, then starts RunAll as a coroutine on the plugin instance.
 * RunAll resets the shared counters and runs each section in a fixed order, wrapping each one in
 * Safe so an exception ends only that section. Sections spawn real buildings, wild Pokemon and a
 * Safari, wait real seconds for the game to react, and then call Report, which updates the
 * counters. Buildings go into the shared made list and are destroyed once every section has
 * finished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using R2API.Networking;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Navigation;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using PokeTrainer.SkillStates;

namespace PokeTrainer
{
    /// <summary>
    /// Run a series of in-game checks and print PASS/FAIL lines to the log.
    /// Places, catches and fights for real to catch rules that only show up in play.
    /// </summary>
    public static class SelfTest
    {
        /// <summary>
        /// Guards against overlapping runs; RunAll sets it before its first yield and clears it on
        /// both of its exits.
        /// </summary>
        private static bool running;
        /// <summary>
        /// Counters that RunAll zeroes at the start and only Report increments, summed in the final
        /// log line and banner.
        /// </summary>
        private static int pass;
        private static int fail;

        /// <summary>
        /// Public entry point; it does nothing while a test is already running.
        /// </summary>
        public static void Start()
        {
            if (running) return;
            // The sections spawn and destroy networked objects and read Run.instance, so they need
            // the server side of an active run.
            if (!NetworkServer.active || !Run.instance)
            {
                Hud.Banner("Self-test: start a run first (as host)", Color.yellow, 3f);
                return;
            }
            // A static class can't host a coroutine, so the plugin's MonoBehaviour runs it.
            Plugin.Instance.StartCoroutine(RunAll());
        }

        /// <summary>
        /// Each result counts toward exactly one counter, and the detail is added in parentheses
        /// only when it is non-empty, e.g. "[SELFTEST] FAIL player  (no player body)".
        /// </summary>
        private static void Report(bool ok, string name, string detail)
        {
            if (ok) pass++; else fail++;
            Plugin.Log.LogInfo("[SELFTEST] " + (ok ? "PASS " : "FAIL ") + name + (string.IsNullOrEmpty(detail) ? "" : "  (" + detail + ")"));
        }

        private static IEnumerator RunAll()
        {
            // Set before anything yields, so a Start call that arrives mid-test returns at once.
            running = true;
            pass = fail = 0;
            // Emptied so the cleanup at the end destroys only objects spawned during this run.
            made.Clear();
            Hud.Banner("SELF-TEST running... (about 90 seconds - stand still in an open spot)", new Color(0.6f, 0.9f, 1f), 3f);
            Plugin.Log.LogInfo("[SELFTEST] ===== start  v" + Plugin.VERSION + "  stage=" + Run.instance.stageClearCount + " scene=" + (SceneCatalog.mostRecentSceneDef ? SceneCatalog.mostRecentSceneDef.cachedName : "?"));

            // The first local user's body is the player that every section places things around
            // and acts as.
            var me = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            if (!me)
            {
                Report(false, "player", "no player body");
                running = false;
                yield break;
            }

            // Unity runs a yielded IEnumerator as a nested coroutine, so each section finishes,
            // including its waits, before the next one starts. Catch and Partner need the partner
            // Pokemon out, and SafariTest puts it away until the Safari ends, so SafariTest runs
            // last.
            yield return Safe(Rules());
            yield return Safe(Drops());
            yield return Safe(Buildings(me));
            yield return Safe(Skins());
            yield return Safe(VoiceQueue());
            yield return Safe(Grass(me));
            yield return Safe(Catch(me));
            yield return Safe(Partner(me));
            yield return Safe(SafariTest(me));

            // Don't leave the test buildings around
            foreach (var o in made)
            {
                // Skips entries Unity already reports as destroyed.
                if (o) NetworkServer.Destroy(o);
            }
            made.Clear();

            Plugin.Log.LogInfo("[SELFTEST] ===== done: " + pass + " passed, " + fail + " failed");
            // The banner is green only when nothing failed, and orange otherwise.
            Hud.Banner("SELF-TEST done: " + pass + " passed, " + fail + " failed. Now run GetLogs.", fail == 0 ? new Color(0.5f, 1f, 0.5f) : new Color(1f, 0.6f, 0.4f), 6f);
            running = false;
        }

        /// <summary>Keep testing if one section breaks, and say what broke.</summary>
        private static IEnumerator Safe(IEnumerator e)
        {
            // Steps the wrapped enumerator by hand so that each MoveNext runs inside the try. An
            // exception becomes a single "section crashed" FAIL and ends only that section, and
            // results already reported stay counted.
            while (true)
            {
                object cur;
                try
                {
                    if (!e.MoveNext()) yield break;
                    cur = e.Current;
                }
                catch (Exception ex)
                {
                    Report(false, "section crashed", ex.GetType().Name + ": " + ex.Message);
                    yield break;
                }
                // The yield sits outside the try because C# doesn't allow yield return inside a
                // try that has a catch. Waits like WaitForSeconds pass through unchanged to Unity.
                yield return cur;
            }
        }

        /// <summary>
        /// Networked objects spawned by Buildings, destroyed in RunAll after the last section.
        /// </summary>
        private static readonly List<GameObject> made = new List<GameObject>();

        /// <summary>
        /// Needs the cap to be at least 5 above the wild base and at most 100. For example, wild 20
        /// with cap 24 fails, and cap 25 passes.
        /// </summary>
        private static IEnumerator Rules()
        {
            var w = CaptureFx.WildBase();
            var cap = CaptureFx.LevelCap();
            Plugin.Log.LogInfo("[SELFTEST] rules: difficulty=" + Run.instance.difficultyCoefficient.ToString("0.00") + " wildLevel~" + w + " levelCap=" + cap + " moveDamage=" + Plugin.MoveDamageScale.Value + " stampedeChance=" + Plugin.StampedeChance.Value);
            Report(cap >= w + 5 && cap <= 100, "level cap above wild level", "wild " + w + ", cap " + cap);
            // Passes only if the species exists and its move set includes a move named exactly
            // "Fly".
            Report(Pokedex.Get("Gyarados") != null && Moves.SetFor("Gyarados").moves.Any(m => m.name == "Fly"), "Gyarados knows Fly (can be ridden)", null);
            yield break;
        }

        private static IEnumerator Drops()
        {
            var run = Run.instance;
            // The red list count is logged, but only the white and green lists must be non-empty.
            Report(run.availableTier1DropList.Count > 0 && run.availableTier2DropList.Count > 0,
                "chest item lists filled", "white " + run.availableTier1DropList.Count + ", green " + run.availableTier2DropList.Count + ", red " + run.availableTier3DropList.Count);

            // End to end, the way the game rolls a chest: does Chest1 give a white item now?
            var drop = Addressables.LoadAssetAsync<PickupDropTable>("RoR2/Base/Chest1/dtChest1.asset").WaitForCompletion();
            if (drop)
            {
                // A fixed seed makes the ten rolls repeat identically from one run to the next.
                var rng = new Xoroshiro128Plus(12345UL);
                var got = 0;
                for (int i = 0; i < 10; i++)
                {
                    // All ten rolls must give a valid pickup for a pass.
                    if (drop.GeneratePickup(rng).isValid) got++;
                }
                Report(got == 10, "small chest gives items", got + "/10 rolls had an item");
            }
            else
            {
                Report(false, "small chest gives items", "couldn't load dtChest1");
            }
            yield break;
        }

        private static IEnumerator Buildings(CharacterBody me)
        {
            // The facing is flattened to a horizontal unit vector, so the center goes 14m ahead at
            // level distance even if the player looks up or down.
            var fwd = me.characterDirection ? me.characterDirection.forward : me.transform.forward;
            fwd.y = 0f;
            fwd.Normalize();
            var spot = Plugin.GroundAt(me.footPosition + fwd * 14f);

            // Place the center straight, with one mart a little to the side
            var center = UnityEngine.Object.Instantiate(Interactables.CenterPrefab, spot, Quaternion.LookRotation(-fwd));
            NetworkServer.Spawn(center);
            made.Add(center);
            GameObject mart = null;
            if (Interactables.MartPrefabs != null && Interactables.MartPrefabs.Length > 0)
            {
                mart = UnityEngine.Object.Instantiate(Interactables.MartPrefabs[0],
                    Plugin.GroundAt(spot + Vector3.Cross(Vector3.up, fwd) * 6f), Quaternion.LookRotation(-fwd));
                NetworkServer.Spawn(mart);
                made.Add(mart);
            }
            // One second for the spawned objects to settle before their bones and colliders are
            // measured.
            yield return new WaitForSeconds(1.0f);

            CheckPerson(center, "nurse");
            if (mart) CheckPerson(mart, "martclerk");

            // Can't walk through the center: the solid block is the building's size
            var core = center.GetComponentsInChildren<Collider>(true).FirstOrDefault(c => c.name == "CenterCore");
            // The real building model (walls are ours and hold the "core" name)
            var building = center.GetComponentsInChildren<Renderer>(true)
                .Where(x => x.name != "CenterCore" && x.transform.parent && x.transform.parent.name.StartsWith("pokemoncenter"))
                .ToList();
            if (!core)
            {
                Report(false, "center walls", "no solid core found");
            }
            else if (building.Count == 0)
            {
                Report(false, "center walls", "no building model found");
            }
            else
            {
                // Starts from the first renderer's bounds and grows them to enclose every building
                // renderer.
                var b = building[0].bounds;
                foreach (var r in building) b.Encapsulate(r.bounds);
                // The offset is measured horizontally only, so a height difference doesn't count.
                var offset = Vector3.Distance(Flat(core.bounds.center), Flat(b.center));
                // The core's center must lie inside the building bounds, and its width and depth
                // may be at most 5% larger. For example, a 20m-wide building allows a core up to
                // 21m wide.
                bool fits = b.Contains(core.bounds.center)
                    && core.bounds.size.x <= b.size.x * 1.05f
                    && core.bounds.size.z <= b.size.z * 1.05f;
                Report(fits && offset < 1.5f, "center walls match the building",
                    "core off by " + offset.ToString("0.0") + "m, core " + core.bounds.size.ToString("0.0") + " vs building " + b.size.ToString("0.0"));
                // Walk at it across the middle: the ray has to hit a wall
                var from = Flat(b.center) + Vector3.up * (b.min.y + 1f) + center.transform.forward * (b.extents.z + 4f);
                bool hit = Physics.Raycast(from, -center.transform.forward, out var h, b.extents.z + 4f, LayerIndex.world.mask);
                Report(hit, "can't walk through the center", hit ? "wall at " + h.distance.ToString("0.0") + "m" : "ray went through");
            }

            // A dot product above 0.9 means the center's forward is within about 26 degrees of the
            // way it was turned.
            Report(Vector3.Dot(center.transform.forward, -fwd) > 0.9f, "center faces the way it was placed", null);
        }

        private static void CheckPerson(GameObject root, string key)
        {
            // Takes the first transform, inactive ones included, whose name starts with the key.
            var person = root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name.StartsWith(key));
            if (!person)
            {
                Report(false, key + " standing", "not in the bundle / not spawned");
                return;
            }
            var bones = person.GetComponentsInChildren<Transform>(true);
            // Falls back to a "Waist" bone when there is no "Hips" bone.
            var hips = bones.FirstOrDefault(t => t.name == "Hips") ?? bones.FirstOrDefault(t => t.name == "Waist");
            var head = bones.FirstOrDefault(t => t.name == "Head");
            if (!hips || !head)
            {
                Report(false, key + " standing", "no hips/head bones");
                return;
            }
            // up.y above 0.85 means the hips-to-head line is within about 32 degrees of vertical.
            var up = (head.position - hips.position).normalized;
            Report(up.y > 0.85f, key + " standing up (not lying down)", "head-up = " + up.y.ToString("0.00"));
            var l = bones.FirstOrDefault(t => t.name == "LHand");
            var r = bones.FirstOrDefault(t => t.name == "RHand");
            if (l && r)
            {
                // Hands no higher than the shoulders-ish, roughly along the sides
                Report(l.position.y < head.position.y - 0.4f * (head.position.y - hips.position.y)
                    && r.position.y < head.position.y - 0.4f * (head.position.y - hips.position.y),
                    key + " arms down (no T-pose)", null);
            }
        }

        /// <summary>Every skin actually swaps the mesh, and only the right one shows.</summary>
        private static IEnumerator Skins()
        {
            if (!TrainerSurvivor.DisplayPrefab)
            {
                Report(false, "skins", "no display model");
                yield break;
            }
            // Placed 500 units below the origin, out of view. It is a local object, so
            // Object.Destroy removes it later.
            var display = UnityEngine.Object.Instantiate(TrainerSurvivor.DisplayPrefab, new Vector3(0, -500, 0), Quaternion.identity);
            var msc = display.GetComponentInChildren<ModelSkinController>();
            if (!msc || msc.skins == null)
            {
                UnityEngine.Object.Destroy(display);
                Report(false, "skins", "no skin controller");
                yield break;
            }
            // The body mesh names that the check looks for; one of them, "dawnbody", is lowercase.
            var bodyNames = new[] { "ashBody", "redBody", "mistyBody", "mayBody", "dawnbody", "veteranBody" };
            for (int i = 0; i < msc.skins.Length; i++)
            {
                // The async apply job is drained synchronously by looping MoveNext.
                var job = msc.ApplySkinAsync(i, AsyncReferenceHandleUnloadType.Preload);
                while (job.MoveNext()) { }
                // Wait for the switch to land, then give the old mesh a frame or two to go away
                for (float w = 0f; w < 3f && msc.currentSkinIndex != i; w += 0.2f) yield return new WaitForSeconds(0.2f);
                yield return new WaitForSeconds(0.8f);
                // Counts only active, enabled renderers with a known body name that aren't forced
                // off.
                var shown = msc.GetComponentsInChildren<SkinnedMeshRenderer>(false)
                    .Where(r => bodyNames.Contains(r.name) && r.enabled && !r.forceRenderingOff)
                    .Select(r => r.name)
                    .ToList();
                // Accepts a skin root that is this model, or one that has the same name.
                var pointsAtUs = (msc.skins[i] && msc.skins[i].rootObject == msc.gameObject)
                    || (msc.skins[i] && msc.skins[i].rootObject && msc.skins[i].rootObject.name == msc.gameObject.name);
                // Exactly one body must show, and only skin 0 may show "ashBody".
                Report(shown.Count == 1 && (i == 0 || shown[0] != "ashBody"), "skin " + i + " shows one trainer (its own)",
                    "index now " + msc.currentSkinIndex + ": " + (shown.Count == 0 ? "none showing" : string.Join(", ", shown)));
                // The root-object check runs once, for skin 0 only.
                if (i == 0) Report(pointsAtUs, "skins point at our own model", msc.skins[i] && msc.skins[i].rootObject ? msc.skins[i].rootObject.name : "null");
            }
            // Stray copies are renderers sitting directly under the display root with names ending
            // in "(Clone)", inactive ones included.
            var extra = display.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Count(r => r.transform.parent == display.transform && r.name.EndsWith("(Clone)"));
            Report(extra == 0, "no extra copies of trainer meshes", extra + " stray copies");
            UnityEngine.Object.Destroy(display);
        }

        private static IEnumerator VoiceQueue()
        {
            // The same Oak line is played twice in a row.
            Voice.PlayLocal("oak", "0004", true);
            Voice.PlayLocal("oak", "0004", true);
            yield return new WaitForSeconds(1.5f);
            // Passes if the second line is queued, or if Oak has already stopped talking by the
            // 1.5s mark.
            Report(Voice.OakQueued >= 1 || !Voice.OakTalking, "Oak's second line waits for the first",
                "queued=" + Voice.OakQueued + " talking=" + Voice.OakTalking);
        }

        private static IEnumerator Grass(CharacterBody me)
        {
            // With no patches the section reports the fail and stops, since nothing else here can
            // be checked.
            int patches = GrassPatch.Active.Count;
            Report(patches > 0, "grass patches on this stage", patches + " patches");
            if (patches == 0) yield break;

            // They should need someone to walk in (none rolled yet)
            int early = GrassPatch.Active.Count(p => p && !p.visited && p.roamers.Count > 0);
            Report(early == 0, "no Pokemon in grass nobody has walked into", early + " patches jumped the gun");

            // Walk into all of them, then give the rolls a moment
            foreach (var p in GrassPatch.Active) if (p) p.visited = true;
            yield return new WaitForSeconds(10f);

            int manned = GrassPatch.Active.Count(p => p && p.roamers.Count >= 1);
            int doubled = GrassPatch.Active.Count(p => p && p.roamers.Count > 1);
            // Needs at least min(patches, 16) patches with a roamer. For example, 20 patches need
            // 16, and 5 need all 5.
            Report(manned >= Mathf.Min(patches, 16), "every patch you walk into has a wild Pokemon", manned + "/" + patches);
            Report(doubled == 0, "only one Pokemon per patch", doubled + " patches with more");

            int underground = 0, spawned = 0;
            foreach (var p in GrassPatch.Active)
            foreach (var m in p.roamers)
            {
                // Skips roamers that are destroyed or have no body. Only those with a body count
                // as spawned.
                var b = m ? m.GetBody() : null;
                if (!b) continue;
                spawned++;
                // Counts a roamer as underground when its feet are more than 5m below its patch's
                // origin.
                if (b.footPosition.y < p.transform.position.y - 5f) underground++;
            }
            Report(underground == 0, "wild Pokemon on the ground (none under the map)", underground + "/" + spawned + " below");
        }

        // Catch test: a spawned Pokemon counts as wild, the partner turns to it,
        // and a Master Ball catches it.
        private static IEnumerator Catch(CharacterBody me)
        {
            var dex = Pokedex.PickWild(Pokedex.CurrentTier(), null);
            if (dex == null) { Report(false, "catch", "no wild species for this stage"); yield break; }

            var fwd = me.characterDirection ? me.characterDirection.forward : me.transform.forward;
            fwd.y = 0f;
            fwd.Normalize();
            // Spawns the wild Pokemon 6m behind the player and 1 unit above the ground.
            var master = Encounters.SpawnWild(dex, Plugin.GroundAt(me.footPosition - fwd * 6f) + Vector3.up, false, false);
            if (!master) { Report(false, "catch", "couldn't spawn " + dex.name); yield break; }
            // Wait for its body (spawning is async now)
            CharacterBody body = null;
            // Polls every 0.25s for up to 3s. The assignment inside the condition keeps the body
            // once it exists.
            for (float w = 0f; w < 3f && !(body = master.GetBody()); w += 0.25f) yield return new WaitForSeconds(0.25f);
            if (!body) { Report(false, "catch", dex.name + " never got a body"); yield break; }
            yield return new WaitForSeconds(1f); // let it land and the AI settle

            Report(Aim.IsWildPokemon(body), "spawned Pokemon counts as wild (can be targeted)", dex.name);

            // Partner should turn to face it within a couple of seconds
            var party = TrainerParty.Get(me.master);
            // With no partner out, the facing check is skipped rather than failed.
            var partner = party && party.activeMaster ? party.activeMaster.GetBody() : null;
            if (partner && partner.characterDirection)
            {
                // After a 0.4s wait, the partner's forward must be within 30 degrees of the
                // horizontal direction to the target.
                MoveExec.Face(partner, body, 0.6f);
                yield return new WaitForSeconds(0.4f);
                var want = body.corePosition - partner.corePosition;
                want.y = 0f;
                float off = Vector3.Angle(partner.characterDirection.forward, want);
                Report(off < 30f, "partner turns to face its target", off.ToString("0") + " degrees off");
            }

            // Invulnerable for the first check so it survives the round
            if (body) body.AddTimedBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility, 1.2f);
            // A catch is detected by the telemetry counter rising above its value from before the
            // throw.
            int catchesBefore = Telemetry.Catches;
            // The player is given a Master Ball before the capture attempt.
            me.inventory.GiveItemPermanent(TrainerItems.MasterBall, 1);
            Capture.ServerTryCapture(me, body, 1f, 3);
            // 7.6s for the throw and capture to finish before the counter is read.
            yield return new WaitForSeconds(7.6f);

            Report(Telemetry.Catches > catchesBefore, "Master Ball catches a wild Pokemon",
                dex.name + (Telemetry.Catches > catchesBefore ? " caught" : " NOT caught") + "; " + Capture.LastNote);

            // Clean up whatever is still wild
            if (body && body.healthComponent && body.healthComponent.alive && master)
                NetworkServer.Destroy(master.gameObject);
        }

        // Partner behavior: goes to its marked target, and doesn't teleport while fighting
        private static IEnumerator Partner(CharacterBody me)
        {
            var party = TrainerParty.Get(me.master);
            var active = party && party.activeMaster ? party.activeMaster.GetBody() : null;
            // A running Safari keeps the partner in its ball, so it is ended here, followed by a
            // 3s wait for the partner to come back out.
            if (!active && party && Safari.Active) { Safari.DebugEnd(); yield return new WaitForSeconds(3f); active = party.activeMaster ? party.activeMaster.GetBody() : null; }
            if (!active) { Report(false, "partner test", "no partner out"); yield break; }

            // Spawn a target ahead, at about the player's height
            var dex = Pokedex.PickWild(Pokedex.CurrentTier(), null);
            var fwd = Flat(me.characterDirection ? me.characterDirection.forward : me.transform.forward).normalized;
            CharacterBody target = null;
            CharacterMaster targetMaster = null;
            // Tries 28m, then 20m, then 14m ahead, skipping any spot whose ground is more than 4m
            // above or below the player's feet. The first spot that fits is used, and if none fits
            // there is no target.
            foreach (var dist in new[] { 28f, 20f, 14f })
            {
                var p = Plugin.GroundAt(me.footPosition + fwd * dist);
                if (Mathf.Abs(p.y - me.footPosition.y) > 4f) continue;
                targetMaster = Encounters.SpawnWild(dex, p + Vector3.up, false, false);
                break;
            }
            if (!targetMaster) { Report(false, "partner test", "no room to spawn a target"); yield break; }
            for (float w = 0f; w < 3f && !(target = targetMaster.GetBody()); w += 0.25f) yield return new WaitForSeconds(0.25f);
            if (!target) { Report(false, "partner test", "target never spawned"); yield break; }
            // 14s of invincibility outlasts the 10s watch below.
            target.AddTimedBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility, 14f);

            // Teleports are measured as the change in this counter while the target is marked.
            int tpBefore = Bodyguard.Teleports;
            party.SetMark(target);
            float closest = float.MaxValue;
            // Samples every 0.5s for 10s, which is 20 samples, keeping the closest the partner
            // ever got to the target.
            for (float w = 0f; w < 10f; w += 0.5f)
            {
                active = party.activeMaster ? party.activeMaster.GetBody() : null;
                if (active && target) closest = Mathf.Min(closest, Vector3.Distance(active.corePosition, target.corePosition));
                yield return new WaitForSeconds(0.5f);
            }
            int teleportsWhileFighting = Bodyguard.Teleports - tpBefore;
            Report(teleportsWhileFighting == 0, "partner doesn't teleport back and forth during a fight", teleportsWhileFighting + " teleports in 10s");
            Report(closest < 12f, "partner goes to its marked target", "got within " + closest.ToString("0") + "m");

            // Clears the mark first, then destroys both the target body and its master.
            party.SetMark(null);
            if (target) NetworkServer.Destroy(target.gameObject);
            if (targetMaster) NetworkServer.Destroy(targetMaster.gameObject);
            yield return new WaitForSeconds(1f);
        }

        /// <summary>
        /// Matches live, non-player, non-neutral, non-boss, non-champion bodies with a master that
        /// aren't roamers or Safari Pokemon. These are the enemies the Safari is expected to send
        /// away.
        /// </summary>
        private static bool Regular(CharacterBody b)
        {
            return b && b.master && b.healthComponent && b.healthComponent.alive
                && b.teamComponent && b.teamComponent.teamIndex != TeamIndex.Player && b.teamComponent.teamIndex != TeamIndex.Neutral
                && !b.isBoss && !b.isChampion && !b.master.GetComponent<Roamer>() && !Safari.IsSafariMon(b);
        }

        private static IEnumerator SafariTest(CharacterBody me)
        {
            // Ends any Safari already running and waits 6s, so the baseline counts below are taken
            // outside a Safari.
            if (Safari.Active) { Safari.DebugEnd(); yield return new WaitForSeconds(6f); }
            var party = TrainerParty.Get(me.master);
            // Baselines for enemies, live bosses and the player's total balls, compared after the
            // Safari starts and ends.
            int enemiesBefore = CharacterBody.readOnlyInstancesList.Count(Regular);
            var bossesBefore = CharacterBody.readOnlyInstancesList.Count(b => b && b.isBoss && b.healthComponent && b.healthComponent.alive);
            int ballsBefore = TrainerItems.TotalBalls(me.inventory);

            // Starts a 30s Safari.
            Safari.DebugStart(30f);
            yield return new WaitForSeconds(1f);
            foreach (var p in GrassPatch.Active) if (p) p.visited = true; // walk into every patch

            Report(Safari.Active, "Safari starts", null);
            int enemiesLeft = CharacterBody.readOnlyInstancesList.Count(Regular);
            // No regular enemy may remain on the stage once the Safari starts.
            Report(enemiesLeft == 0, "regular enemies teleported away",
                enemiesBefore + " before, " + enemiesLeft + " left, " + Safari.SentAway + " saved to come back");
            Report(CharacterBody.readOnlyInstancesList.Count(b => b && b.isBoss && b.healthComponent && b.healthComponent.alive) == bossesBefore,
                "bosses stay put", bossesBefore + " bosses");
            // At least 6 new Safari patches must have grown.
            Report(Safari.ExtraGrass >= 6, "extra Safari grass grew", Safari.ExtraGrass + " new patches");
            Report(party && !party.activeMaster, "your Pokemon wait in their balls", null);
            Report(me.HasBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility), "you can't be hurt in the Safari", null);

            // 9s for Safari Pokemon to appear in the freshly visited grass.
            yield return new WaitForSeconds(9f);
            var mons = Safari.MonBodies.ToList();
            Report(mons.Count >= 5, "Safari Pokemon in the grass", mons.Count + " out");
            // A Pokemon counts as wrong when it has no tag or its dex entry isn't on the Safari
            // table.
            var wrong = mons.Where(b => { var t = Pokedex.TagOf(b.master); return t == null || !Safari.IsTableMon(t.dex); }).ToList();
            Report(wrong.Count == 0, "they're all from the Safari list", wrong.Count == 0 ? string.Join(", ", mons.Select(b => b.GetDisplayName()).Distinct().Take(8)) : "wrong: " + string.Join(", ", wrong.Select(b => b.GetDisplayName())));
            // Counts non-flying Safari Pokemon with nothing in the world layer within 6m below a
            // point 1m above their core. Zero is required for a pass.
            int onGround = mons.Count(b => !b.isFlying && !Physics.Raycast(b.corePosition + Vector3.up, Vector3.down, 6f, LayerIndex.world.mask));
            Report(onGround == 0, "Safari Pokemon on the ground", onGround + " not on ground");
            // Snapshots each body's feet. After 5s, at least a third of them, and never fewer than
            // one, must have moved more than 0.7m. For example, 9 Pokemon need 3, and 2 need 1.
            var start = mons.ToDictionary(b => b, b => b.footPosition);
            yield return new WaitForSeconds(5f);
            int moved = start.Count(kv => kv.Key && (kv.Key.footPosition - kv.Value).magnitude > 0.7f);
            Report(start.Count == 0 || moved >= Mathf.Max(1, start.Count / 3), "Safari Pokemon wander about", moved + "/" + start.Count + " moved");
            // They don't fight: their AI are off
            int awake = mons.Count(b => b && b.master && b.master.GetComponents<BaseAI>().Any(ai => ai.enabled));
            Report(awake == 0, "Safari Pokemon don't fight", awake + " with their AI on");

            // Throwing rocks: first hurts, second weakens
            var target = Safari.MonBodies.FirstOrDefault(b => b.healthComponent.combinedHealthFraction > 0.9f);
            if (target)
            {
                Safari.ThrowAt(me, target, true);
                yield return new WaitForSeconds(0.3f);
                // After the first rock, the target must be at or below 55% health and still alive.
                Report(target && target.healthComponent.combinedHealthFraction <= 0.55f && target.healthComponent.alive, "first rock: half health",
                    target ? (target.healthComponent.combinedHealthFraction * 100f).ToString("0") + "%" : "gone");
                if (target) Safari.ThrowAt(me, target, true);
                yield return new WaitForSeconds(0.3f);
                Report(target && Weaken.IsWeak(target), "second rock: dazed", null);
                if (target)
                {
                    // The capture is attempted on the weakened target.
                    Capture.ServerTryCapture(me, target, 1f, -1);
                    // The capture note must start with "thrown: ball 0".
                    Report(Capture.LastNote.StartsWith("thrown: ball 0"), "Safari Ball throw", Capture.LastNote);
                    // The player's ball total must be the same as before the Safari.
                    Report(TrainerItems.TotalBalls(me.inventory) == ballsBefore, "Safari Balls don't use your Poke Balls", ballsBefore + " -> " + TrainerItems.TotalBalls(me.inventory));
                    // 6.6s for the Safari Ball throw to play out before the Safari is ended.
                    yield return new WaitForSeconds(6.6f);
                }
            }
            else Report(false, "rock test", "no healthy Safari Pokemon to throw at");

            // Ends the Safari and waits 1s before checking the teardown.
            Safari.DebugEnd();
            yield return new WaitForSeconds(1f);
            Report(!Safari.Active, "Safari ends", null);
            Report(!Safari.MonBodies.Any(), "Safari Pokemon gone", null);
            Report(!GrassPatch.Active.Any(p => p && p.safari), "extra grass gone", GrassPatch.Active.Count(p => p && p.safari) + " left");
            Report(!me.HasBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility), "you can be hurt again", null);
            // 5s for the sent-away enemies to return. The count must reach at least the pre-Safari
            // baseline.
            yield return new WaitForSeconds(5f);
            int enemiesNow = CharacterBody.readOnlyInstancesList.Count(Regular);
            Report(enemiesNow >= enemiesBefore, "enemies came back", enemiesBefore + " before, " + enemiesNow + " now");
            Report(party && party.activeMaster, "your Pokemon came back out", null);
        }

        /// <summary>Wild Pokemon posed around you, for eyeballing the models.</summary>
        public static void SpawnLookers()
        {
            // Server only, since the spawned Pokemon are networked.
            if (!NetworkServer.active) return;
            var me = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            if (!me) return;
            var fwd = Flat(me.characterDirection ? me.characterDirection.forward : me.transform.forward).normalized;
            // A fixed lineup, fanned out in front of you
            string[] lineup = { "Bellsprout", "Krabby", "Ponyta", "Charmander", "Paras" };
            for (int i = 0; i < lineup.Length; i++)
            {
                var dex = Pokedex.Get(lineup[i]);
                if (dex == null) continue;
                // The yaw steps by 20 degrees from -40, placing the five Pokemon at -40, -20, 0,
                // 20 and 40 degrees, each 9m out.
                var dir = Quaternion.Euler(0f, -40f + i * 20f, 0f) * fwd;
                var master = Encounters.SpawnWild(dex, Plugin.GroundAt(me.footPosition + dir * 9f) + Vector3.up, false, false);
                // Each spawned master gets its own announce coroutine, run on the plugin instance.
                if (master) Plugin.Instance.StartCoroutine(Encounters.AnnounceWhenReady(master, false, null));
            }
            Hud.Banner("Spawned: " + string.Join(", ", lineup), new Color(0.6f, 0.9f, 1f), 3f);
        }

        /// <summary>
        /// Zeroes only the height. The result isn't normalized, so callers that need a direction
        /// normalize it themselves.
        /// </summary>
        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }
    }
}
