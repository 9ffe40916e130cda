using R2API.Networking.Interfaces;
using RoR2;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace PokeTrainer
{
    /// <summary>
    /// The Safari Zone: a rare, timed feature. A gate spawns on one stage of a
    /// run; a trainer stepping into it starts a timed event where every trainer's
    /// Pokemon is recalled and Safari Pokemon wander the zone. Bait and Rocks let
    /// you calm or rile wilds before throwing.
    /// </summary>
    public static class Safari
    {
        /// <summary>
        /// Not read by any code in this class.
        /// </summary>
        public const float Radius = 24f;
        /// <summary>
        /// Multiplies the normal shiny chance. Odds of 100 give 5 / 100 = 5%.
        /// </summary>
        public const float ShinyBoost = 5f;

        /// <summary>
        /// Random.Range with ints excludes the top value, so this is 2, 3 or 4. The value 3 only
        /// holds until the first run starts.
        /// </summary>
        public static int SafariStage = 3; // decided at every run start
        /// <summary>One Safari per run.</summary>
        static bool used;

        /// <summary>
        /// Also false on clients, since only the server calls Begin. Every reset path sets it back
        /// to false.
        /// </summary>
        static bool active;
        /// <summary>A Safari event is in progress right now.</summary>
        public static bool Active { get { return active; } }

        /// <summary>True while this master is both in the zone and inside the Safari -
        /// how the encounter/grass/Swarm code knows to stand down for it.</summary>
        public static bool InSafari(CharacterMaster m)
        {
            return active && m != null && inside.Contains(m);
        }

        /// <summary>Is this body one of the Safari's Pokemon?</summary>
        public static bool IsSafariMon(CharacterBody b)
        {
            return b != null && b.master != null && mons.Contains(b.master);
        }
        static float endsAt;

        /// <summary>Every trainer currently inside - their Pokemon are recalled and
        /// they are kept invincible.</summary>
        static readonly HashSet<CharacterMaster> inside = new HashSet<CharacterMaster>();
        /// <summary>Masters of Safari Pokemon, for cleanup at the end.</summary>
        static readonly List<CharacterMaster> mons = new List<CharacterMaster>();

        /// <summary>Bait/rock mood per target body: calm = holds still and rarely
        /// flees; riled = easy capture but fast flight.</summary>
        static readonly Dictionary<CharacterBody, (float calmUntil, float riledUntil)> mood =
            new Dictionary<CharacterBody, (float calmUntil, float riledUntil)>();
        /// <summary>
        /// Rocks thrown at each body. The first hurts and the later ones daze. Counts are only
        /// reset by Clear.
        /// </summary>
        static readonly Dictionary<CharacterBody, int> rocks =
            new Dictionary<CharacterBody, int>();

        /// <summary>Where each Pokemon landed - it wanders locally around
        /// that spot instead of the whole zone (AI never acts inside the safari).</summary>
        static readonly Dictionary<CharacterMaster, Vector3> home =
            new Dictionary<CharacterMaster, Vector3>();
        /// <summary>
        /// The direction each Safari Pokemon is walking and the time it picks a new one.
        /// </summary>
        static readonly Dictionary<CharacterBody, (Vector3 dir, float until)> wander
            = new Dictionary<CharacterBody, (Vector3, float)>();
        /// <summary>Directors we paused so the zone is quiet during Safari.</summary>
        static readonly List<CombatDirector> paused = new List<CombatDirector>();

        /// <summary>
        /// Extra grass patches scattered over the map while the zone is open - they
        /// despawn when it ends.
        /// </summary>
        static readonly List<GameObject> extraGrass = new List<GameObject>();
        /// <summary>Monsters cleared off the field when the Safari opens, plus their
        /// gear - brought back at the end of the Safari.</summary>
        static readonly List<Away> away = new List<Away>();
        /// <summary>
        /// hp is the combined health fraction (0-1). It is reapplied to fullHealth on return.
        /// </summary>
        struct Away { public GameObject prefab; public Vector3 pos; public Quaternion rot; public EquipmentIndex equip; public float hp; public TeamIndex team; }
        /// <summary>How many of the extra grass patches still stand.</summary>
        public static int ExtraGrass { get { return extraGrass.Count(g => g); } }
        /// <summary>How many monsters have been sent away (brought back at the end).</summary>
        public static int SentAway { get { return away.Count; } }

        /// <summary>Bodies of the Safari's Pokemon still in play.</summary>
        public static IEnumerable<CharacterBody> MonBodies
        {
            // Lazy: the filter runs each time the result is enumerated, not when the property is
            // read.
            get { return mons.Where(m => m && m.GetBody()).Select(m => m.GetBody()); }
        }

        /// <summary>Is this dex name one of the Safari's Pokemon?</summary>
        public static bool IsTableMon(string dex)
        {
            return Table.Any(t => t.dex == dex);
        }


        /// <summary>(dex, weight, rare).</summary>
        static readonly (string dex, int weight, bool rare)[] Table =
        {
            ("Nidoran F",14,false),("Nidoran M",14,false),("Nidorina",5,false),("Nidorino",5,false),
            ("Paras",9,false),("Parasect",3,false),("Venonat",9,false),("Venomoth",3,false),
            ("Exeggcute",9,false),("Rhyhorn",9,false),("Doduo",9,false),("Psyduck",6,false),
            ("Slowpoke",6,false),("Poliwag",5,false),("Goldeen",5,false),("Seaking",2,false),
            ("Magikarp",5,false),
            ("Kangaskhan",3,true),("Chansey",2,true),("Scyther",3,true),("Pinsir",3,true),
            ("Tauros",3,true),("Dratini",2,true),("Dragonair",1,true),
        };

        /// <summary>
        /// Can go slightly below zero, because the loop only checks the time every 0.25 s before
        /// ending.
        /// </summary>
        public static float SecondsLeft
        { get { return active ? endsAt - Time.time : 0f; } }

        /// <summary>Debug: force a Safari window of the given length. Server only.</summary>
        public static void DebugStart(float seconds)
        {
            // Skips the used and teleporter checks that Enter makes, but Begin still marks this
            // run's Safari as used.
            if (!NetworkServer.active || active) { return; }
            Begin(seconds);
        }

        /// <summary>Debug: end a running Safari window ahead of schedule - its
        /// coroutine then plays the normal aftermath (banner, trainers send their
        /// Pokemon back out, monsters return).</summary>
        public static void DebugEnd()
        {
            // Only moves the end time. The running loop notices within 0.25 s and calls End(true)
            // itself.
            if (active) { endsAt = Time.time; }
        }

        public static void Init()
        {
            // Every run picks a new Safari stage and forgets any Safari state left from the last
            // run.
            Run.onRunStartGlobal += _ => { SafariStage = UnityEngine.Random.Range(2, 5);used = false; active = false; Clear(); };
            Stage.onServerStageBegin += _ =>
            {
                // Must run before Clear, which resets stopwatchPaused. Otherwise a stopwatch
                // paused on the last stage would stay paused.
                if (stopwatchPaused && Run.instance) { Run.instance.SetForcePauseRunStopwatch(false); }
                // End is not called here. With active false, the old loop exits and its End(true)
                // returns early.
                active = false; Clear();
                gate = null;
                if (!Run.instance || used || !Interactables.AnyTrainerInRun() ||
                    !Plugin.SafariZone.Value) { return; }
                // The stage number is one-based. SafariStage 3 means the stage reached after two
                // clears.
                if (Run.instance.stageClearCount + 1 == SafariStage)
                {
                    Plugin.Instance.StartCoroutine(PlaceGate());
                }
            };
            // Ends quietly, with no banner, when the run is torn down. End returns early if no
            // Safari is running.
            Run.onRunDestroyGlobal += _ => End(false);
        }

        /// <summary>
        /// Only forgets state. It destroys nothing and re-enables nothing, so End must do its
        /// cleanup before calling it.
        /// </summary>
        static void Clear()
        {
            inside.Clear();
            mons.Clear();
            mood.Clear();
            rocks.Clear();
            home.Clear();
            wander.Clear();
            paused.Clear();
            extraGrass.Clear();
            away.Clear();
            stopwatchPaused = false;
        }

        static GameObject gate;
        static bool stopwatchPaused;

        static System.Collections.IEnumerator PlaceGate()
        {
            // Waits 14 s after stage start. The server check comes after the wait because the
            // session can end during it.
            yield return new WaitForSeconds(14f); // let the stage breathe
            if (!NetworkServer.active) { yield break; }
            Xoroshiro128Plus rng = new Xoroshiro128Plus((ulong)UnityEngine.Random.Range(1, int.MaxValue));
            // Up to 6 placement attempts. The loop stops at the first one that returns a gate, and
            // with none the stage simply has no Safari.
            for (int tries = 0; tries < 6 && !gate; tries++)
            {
                gate = Interactables.SpawnSafariGate(rng);
            }
            if (!gate) { yield break; }
            Plugin.Say(Plugin.Oak("Good news! The SAFARI ZONE has set up a gate on this planet. "
                + "Step inside and the whole area becomes a Safari for a while!"));
        }

        /// <summary>Called by the trigger when any player body walks in - only a
        /// trainer opens the Safari.</summary>
        public static void Enter(GameObject g, CharacterBody body)
        {
            // only a trainer can open the Safari
            if (!NetworkServer.active || body == null || body.master == null ||
                !TrainerSurvivor.IsTrainer(body.master)) { return; }
            // Checked in this order: trainer, already running, already used this run, then the
            // teleporter.
            if (active) { return; }
            if (used)
            {
                Plugin.Say("<color=#aaaaaa>*The Safari Zone is closed for today.*</color>");
                return;
            }
            // while the teleporter is charging or finishing, the Safari stays closed
            TeleporterInteraction tp = TeleporterInteraction.instance;
            if (tp && (tp.isCharging || tp.isInFinalSequence))
            {
                Plugin.Say("<color=#9be37a>Safari Zone attendant:</color> Sorry, we can't "
                    + "open while the teleporter is going! Come back after.");
                return;
            }
            Begin();
        }

        /// <summary>
        /// A positive seconds value (debug) wins. Otherwise the configured length is raised to at
        /// least 15 s, so a setting of 10 runs 15.
        /// </summary>
        static void Begin(float seconds = -1f)
        {
            // Set first so a second trainer stepping in gets "closed" rather than a second Safari.
            used = true;
            active = true;
            endsAt = Time.time + (seconds > 0f
                ? seconds : Mathf.Max(15f, Plugin.SafariSeconds.Value));
            // pause the combat directors so the zone stays quiet
            foreach (CombatDirector dir in UnityEngine.Object.FindObjectsOfType<CombatDirector>())
            {
                // Only directors enabled right now are recorded. End re-enables exactly these and
                // leaves any that were already off alone.
                if (dir.enabled) { dir.enabled = false; paused.Add(dir); }
            }
            // every player is a trainer -> the run stopwatch pauses during the Safari
            if (PlayerCharacterMasterController.instances
                .All(p => p && p.master && TrainerSurvivor.IsTrainer(p.master))
                && Run.instance)
            {
                Run.instance.SetForcePauseRunStopwatch(true);
                stopwatchPaused = true;
            }
            // monsters already running around are cleared first so the zone is
            // quiet from the start
            foreach (CharacterBody b in CharacterBody.readOnlyInstancesList.ToList())
            {
                if (!b || !b.master || !b.teamComponent || !b.healthComponent
                    || !b.healthComponent.alive) { continue; }
                TeamIndex team = b.teamComponent.teamIndex;
                if (team == TeamIndex.Player || team == TeamIndex.Neutral) { continue; }
                // keep bosses and the hidden timer boss in place rather than
                // teleporting them away mid-battle
                if (b.isBoss || b.isChampion || HiddenLegend.BoundTo(b)) { continue; }
                // remember non-roamer monsters so they can be brought back at the end
                GameObject prefab = MasterCatalog.GetMasterPrefab(b.master.masterIndex);
                // Roamers, and monsters with no master prefab, are destroyed without being
                // remembered, so they never come back.
                if (prefab && !b.master.GetComponent<Roamer>())
                {
                    away.Add(new Away
                    {
                        prefab = prefab, pos = b.footPosition + Vector3.up * 0.5f,
                        rot = b.transform.rotation,
                        equip = b.inventory ? b.inventory.currentEquipmentIndex : EquipmentIndex.None,
                        hp = b.healthComponent.combinedHealthFraction,
                        team = team
                    });
                }
                // vanish effect, played through the first trainer body found
                CharacterBody tr = TrainerParty.All
                    .Select(x => x && x.trainer ? x.trainer.GetBody() : null)
                    .FirstOrDefault(x => x);
                // With no trainer body found, the monster is still removed, just without the
                // effect.
                if (tr)
                {
                    MoveFxMsg.PlaySpecialAt("__safarigone", "", tr, b.corePosition);
                }
                GameObject master = b.master == null ? null : b.master.gameObject;
                // The body and its master are separate network objects, so each is destroyed.
                NetworkServer.Destroy(b.gameObject);
                if (master) { NetworkServer.Destroy(master); }
            }
            // the Safari's own grass: pockets where Pokemon hide, scattered over the map
            if (DirectorCore.instance && Encounters.GrassCard)
            {
                var rng = new Xoroshiro128Plus((ulong)UnityEngine.Random.Range(1, int.MaxValue));
                // 32 placement attempts. Failed ones are skipped, so fewer patches may appear.
                // Each patch made is flagged as Safari grass and tracked for removal.
                for (int i = 0; i < 32; i++)
                {
                    DirectorPlacementRule r = new DirectorPlacementRule
                    {
                        placementMode = DirectorPlacementRule.PlacementMode.Random
                    };
                    GameObject patch = DirectorCore.instance.TrySpawnObject(
                        new DirectorSpawnRequest(Encounters.GrassCard, r, rng));
                    if (patch)
                    {
                        var safariPatch = patch.GetComponent<GrassPatch>();
                        if (safariPatch) { safariPatch.safari = true; }
                        extraGrass.Add(patch);
                    }
                }
            }
            // Rounded up, so 59.2 s left is shown as 60.
            int shown = Mathf.CeilToInt(endsAt - Time.time);
            // Every trainer with a party is added and recalled, wherever it stands, not only the
            // one who opened the gate.
            foreach (TrainerParty w in TrainerParty.All.ToList())
            {
                if (w && w.trainer)
                {
                    inside.Add(w.trainer); w.Recall();
                    // whisk effect
                    CharacterBody wb = w.trainer.GetBody();
                    if (wb) { MoveFxMsg.PlaySpecial("__safari", shown.ToString(), wb); }
                }
            }
            // PA announcement
            Plugin.Say("<color=#9be37a><size=120%>PA: Ding-dong! Welcome to the SAFARI ZONE!</size></color>");
            Plugin.Say("<color=#9be37a>PA: For the next " + shown + " seconds this whole area is the "
                + "Safari Zone! Here are your SAFARI BALLS - use as many as you like. Throw BAIT [1] "
                + "to calm a Pokemon, or a ROCK [2] to rile it up. Rare Pokemon are hiding in the tall "
                + "grass. Good luck!</color>");
            Plugin.Instance.StartCoroutine(RunSafari());
        }

        static System.Collections.IEnumerator RunSafari()
        {
            bool warned = false;
            // Ticks every 0.25 s until time runs out or active is cleared from elsewhere.
            while (active && Time.time < endsAt)
            {
                // Warns once, only while more than 1 s remains, so a window that ends right away
                // gets no warning.
                if (!warned && endsAt - Time.time <= 10f && endsAt - Time.time > 1f)
                {
                    warned = true;
                    Plugin.Say("<color=#9be37a>PA: Ding-dong! 10 seconds left in the Safari Zone!</color>");
                    // countdown flash for every trainer inside
                    foreach (CharacterMaster w in inside)
                    {
                        CharacterBody wb = w ? w.GetBody() : null;
                        if (wb) { MoveFxMsg.PlaySpecial("__safari", "warn", wb); }
                    }
                }
                // keep every trainer inside invincible
                foreach (CharacterMaster c in inside.ToList())
                {
                    CharacterBody cb = c ? c.GetBody() : null;
                    // Checked every tick so the buff stays on, and a trainer body that respawns
                    // gets it too.
                    if (cb && !cb.HasBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility))
                    {
                        cb.AddBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility);
                    }
                }
                // Masters that were caught, fled or died are dropped so Wander and Throw skip
                // them.
                mons.RemoveAll(x => !x || !x.GetBody());
                Wander();
                yield return new WaitForSeconds(0.25f);
            }
            // Also reached when active was cleared elsewhere. End then returns early, with no
            // double cleanup.
            End(true);
        }

        /// <summary>Weighted pick, skipping anything the Pokedex doesn't know.</summary>
        public static Pokedex.Entry PickEntry()
        {
            // The weights total 135. Nidoran F comes up 14 / 135 ≈ 10%, Dragonair 1 / 135, and all
            // rare entries together 17 / 135 ≈ 13%.
            int total = Table.Sum(t => t.weight);
            // A roll whose entry is not in the Pokedex, or has no master prefab, is rerolled.
            // After 6 failed rolls this returns null.
            for (int tries = 0; tries < 6; tries++)
            {
                int roll = UnityEngine.Random.Range(0, total);
                string dex = Table[0].dex;
                foreach (var t in Table)
                {
                    if (roll < t.weight) { dex = t.dex; break; }
                    roll -= t.weight;
                }
                Pokedex.Entry e = Pokedex.Get(dex);
                if (e != null && MasterCatalog.FindMasterPrefab(e.master)) { return e; }
            }
            return null;
        }

        public static bool RollShiny()
        { return UnityEngine.Random.value < ShinyBoost / Mathf.Max(1f, Plugin.ShinyOdds.Value); }

        /// <summary>Register a Safari Pokemon: it stays calm and hangs around where
        /// it landed.</summary>
        public static void Adopt(CharacterMaster m, Vector3 at)
        {
            if (!m) { return; }
            // Added before its body exists. Calm waits for the body.
            mons.Add(m);
            home[m] = at;
            Plugin.Instance.StartCoroutine(Calm(m));
        }

        static System.Collections.IEnumerator Calm(CharacterMaster m)
        {
            // Waits up to 3 s, in 0.1 s steps, for the body to appear.
            for (float t = 0f; t < 3f && m && !m.GetBody(); t += 0.1f)
            {
                yield return new WaitForSeconds(0.1f);
            }
            // If the body never appears, the AI is still switched off but the death rewards are
            // left as they are.
            if (!m) { yield break; }
            // the wild AI never runs - the Safari's wander keeps it local
            foreach (RoR2.CharacterAI.BaseAI b in m.GetComponents<RoR2.CharacterAI.BaseAI>()) { b.enabled = false; }
            CharacterBody body = m.GetBody();
            if (body)
            {
                DeathRewards rw = body.GetComponent<DeathRewards>();
                // Safari Pokemon give no gold and no experience.
                if (rw) { rw.goldReward = 0; rw.expReward = 0; }
            }
        }

        /// <summary>Per-Pokemon wandering around its landing spot instead of freezing.</summary>
        static void Wander()
        {
            foreach (CharacterMaster m in mons)
            {
                CharacterBody b = m ? m.GetBody() : null;
                if (!b || !b.inputBank) { continue; }
                foreach (RoR2.CharacterAI.BaseAI ai in m.GetComponents<RoR2.CharacterAI.BaseAI>())
                {
                    // Switched off again every tick, not only once in Calm.
                    if (ai.enabled) { ai.enabled = false; }
                }
                mood.TryGetValue(b, out var mood_);
                bool calm = Time.time < mood_.calmUntil;
                bool riled = Time.time < mood_.riledUntil;
                // A calm, weakened or capturing Pokemon stands still, so it never picks a wander
                // direction.
                if (Capture.InProgress(b) || calm || Weaken.IsWeak(b))
                {   // being caught / held / shaken by a ball - hold still so the
                    // ball doesn't race a wandering target
                    b.inputBank.moveVector = Vector3.zero;
                    continue;
                }
                wander.TryGetValue(b, out var w);
                // Points from the feet back to home, flattened to the ground. With no home
                // recorded it is zero.
                Vector3 tether = (home.TryGetValue(m, out Vector3 h) ? h : b.footPosition)
                    - b.footPosition;
                tether.y = 0f;
                // A new direction is picked when the timer runs out, or at once when the Pokemon
                // is more than 12 m from home. Past 9 m it always heads back, so it drifts at most
                // about 12 m.
                if (Time.time > w.until || tether.magnitude > 12f)
                {
                    if (tether.magnitude > 9f) { w.dir = tether.normalized; }
                    else
                    {
                        // The chance to stand still is 40% normally and 10% when riled.
                        w.dir = UnityEngine.Random.value < (riled ? 0.1f : 0.4f)
                            ? Vector3.zero
                            : Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                    }
                    // Normal moves last 2-5 s. Riled ones last 0.8-1.6 s, so a riled Pokemon turns
                    // more often.
                    w.until = Time.time + UnityEngine.Random.Range(riled ? 0.8f : 2f, riled ? 1.6f : 5f);
                    wander[b] = w;
                }
                // Walks at 45% input normally. Riled, it moves at full input and sprints.
                b.inputBank.moveVector = w.dir * (riled ? 1f : 0.45f);
                // The aim is only changed while moving, so a Pokemon standing still keeps facing
                // its last way.
                if (w.dir != Vector3.zero) { b.inputBank.aimDirection = w.dir; }
                b.isSprinting = riled;
            }
        }

        /// <summary>Is this one of the table's rare entries?</summary>
        static bool IsRare(CharacterBody target)
        {
            Pokedex.WildTag tag = Pokedex.TagOf(target.master);
            return tag != null && Table.Any(t => t.dex == tag.dex && t.rare);
        }

        public static float CatchChance(CharacterBody target)
        {
            // A common Pokemon at full health with a multiplier of 1 gets 0.55 × 1.5 × 0.7 ≈ 0.58.
            // At zero health it gets 0.825 × 1.3 ≈ 1.07, clamped to 0.95. A rare one at full
            // health gets 0.3 × 1.5 × 0.7 = 0.315.
            float c = IsRare(target) ? 0.3f : 0.55f;
            c *= 1.5f;
            c *= Plugin.CatchRateMultiplier.Value;
            c *= 1.3f - 0.6f * target.healthComponent.combinedHealthFraction;
            if (Weaken.IsWeak(target)) { c *= 1.6f; }
            // Riled (×1.5) is checked before calm (×0.5). ThrowAt clears one whenever it sets the
            // other.
            if (mood.TryGetValue(target, out var m))
            {
                if (Time.time < m.riledUntil) { c *= 1.5f; }
                else if (Time.time < m.calmUntil) { c *= 0.5f; }
            }
            // Every catch chance is kept between 5% and 95%, however the factors stack.
            return Mathf.Clamp(c, 0.05f, 0.95f);
        }

        /// <summary>Called after a miss or a throw: some Safari Pokemon just get bored
        /// and leave for good.</summary>
        public static void MaybeFlee(CharacterBody target, float delay)
        {
            if (!target) { return; }
            Plugin.Instance.StartCoroutine(FleeLater(target, delay));
        }

        static System.Collections.IEnumerator FleeLater(CharacterBody target, float delay)
        {
            yield return new WaitForSeconds(delay);
            // Checked after the delay. The Pokemon stays if the Safari ended, it died, or it is
            // being caught or is weakened.
            if (!active || !target || !target.healthComponent || !target.healthComponent.alive
                || Capture.InProgress(target) || Weaken.IsWeak(target)) { yield break; }
            // Base flee chance is 10%, or 22% for rare Pokemon. Riled doubles it (20% / 44%) and
            // calm scales it by 0.4 (4% / 8.8%).
            float chance = IsRare(target) ? 0.22f : 0.1f;
            if (mood.TryGetValue(target, out var m))
            {
                if (Time.time < m.riledUntil) { chance *= 2f; }
                else if (Time.time < m.calmUntil) { chance *= 0.4f; }
            }
            if (UnityEngine.Random.value >= chance) { yield break; }
            Plugin.Say("<color=#aaaaaa>Wild " + target.GetDisplayName() + " ran away!</color>");
            // vanish effect before the Pokemon goes
            MoveFxMsg.PlaySpecial("__vanish", "", target);
            // Gives the vanish effect 0.6 s to play. The target is checked again because it can be
            // gone by then.
            yield return new WaitForSeconds(0.6f);
            CharacterMaster master = target ? target.master : null;
            if (target) { NetworkServer.Destroy(target.gameObject); }
            // Removed from mons before destroying, so End does not try to destroy it again.
            if (master) { mons.Remove(master); NetworkServer.Destroy(master.gameObject); }
        }

        /// <summary>Throw bait or a rock at the Safari Pokemon you're aiming at.</summary>
        public static void Throw(CharacterBody trainer, bool rock)
        {
            // Only a trainer inside a running Safari can throw.
            if (!NetworkServer.active || !trainer || !InSafari(trainer.master)) { return; }
            Vector3 aim = trainer.inputBank ? trainer.inputBank.aimDirection : trainer.transform.forward;
            CharacterBody best = null;
            float bestScore = float.MaxValue;
            foreach (CharacterMaster m in mons)
            {
                CharacterBody b = m ? m.GetBody() : null;
                if (!b || Capture.InProgress(b)) { continue; }
                Vector3 to = b.corePosition - trainer.corePosition;
                float dist = to.magnitude;
                // Pokemon more than 35 m away are ignored.
                if (dist > 35f) { continue; }                 // a real throw, not shouting
                float off = Vector3.Angle(aim, to);
                // pick the one you're pointing at: each metre weighs half a degree
                float score = off + dist * 0.5f;
                if (off < 60f && score < bestScore) { bestScore = score; best = b; }
            }
            if (!best)
            {
                Plugin.Say(Plugin.Trainer(trainer.master, "<color=#aaaaaa>No Pokemon to throw at!</color>"));
                return;
            }
            ThrowAt(trainer, best, rock);
        }

        /// <summary>The throw's effect on a specific target.</summary>
        public static void ThrowAt(CharacterBody trainer, CharacterBody target, bool rock)
        {
            if (!NetworkServer.active || !trainer || !target) { return; }
            // A target with no entry yet starts with both times at zero, meaning neither calm nor
            // riled.
            mood.TryGetValue(target, out var m);
            string name = target.GetDisplayName();
            if (rock)
            {
                // A rock makes the Pokemon riled for 6 s and cancels any calm.
                m.riledUntil = Time.time + 6f;
                m.calmUntil = 0f;
                rocks.TryGetValue(target, out int nr);
                rocks[target] = ++nr;
                if (nr == 1)
                {   // the first rock HURTS - a healthy one is knocked down to half
                    // of its max health, never down to a knock-out
                    HealthComponent hc = target.healthComponent;
                    // Only above half health. The damage is current minus half of full, so 800 of
                    // 1000 takes 300 and lands at 500.
                    if (hc && hc.combinedHealthFraction > 0.5f)
                    {
                        hc.TakeDamage(new DamageInfo
                        {
                            attacker = trainer.gameObject, position = target.corePosition,
                            damage = hc.combinedHealth - hc.fullCombinedHealth * 0.5f,
                            procCoefficient = 0f, damageType = RoR2.DamageType.NonLethal | RoR2.DamageType.BypassArmor,
                            damageColorIndex = DamageColorIndex.Default
                        });
                    }
                    Plugin.Say(Plugin.Trainer(trainer.master, "Threw a ROCK! Wild " + name + " is hurt and angry!"));
                }
                else
                {   // every rock after the first DAZES - no more health taken
                    // (which could otherwise put the Pokemon down)
                    Weaken.Daze(target);
                    Plugin.Say(Plugin.Trainer(trainer.master, "Threw a ROCK! Wild " + name + " is dazed!"));
                }
            }
            else
            {
                // Bait makes the Pokemon calm for 8 s and cancels any riling.
                m.calmUntil = Time.time + 8f;
                m.riledUntil = 0f;
                Plugin.Say(Plugin.Trainer(trainer.master, "Threw some BAIT! Wild " + name + " is eating!"));
            }
            mood[target] = m;
            // held bait/rock graphic
            MoveFxMsg.PlaySpecial("__safarithrow", rock ? "rock" : "bait", target);
            // The Pokemon may flee after bait and after the first rock, but not after later rocks.
            // For bait the rocks lookup is never reached, so a target never hit by a rock can't
            // throw here.
            if (!rock || rocks[target] < 2) { MaybeFlee(target, 1.2f); }
        }

        static void End(bool announce)
        {
            // Runs once per Safari. Later calls return here.
            if (!active) { return; }
            active = false;
            // On clients only the local state is reset. Destroying and restoring happen on the
            // server.
            if (NetworkServer.active)
            {
                foreach (CharacterMaster m in mons)
                {
                    if (m)
                    {
                        CharacterBody b = m.GetBody();
                        if (b) { NetworkServer.Destroy(b.gameObject); }
                        NetworkServer.Destroy(m.gameObject);
                    }
                }
                // Extra patches are removed with any roamers still inside them, so the Safari ends
                // on time.
                foreach (GameObject patch in extraGrass)
                {
                    if (!patch) { continue; }
                    var script = patch.GetComponent<GrassPatch>();
                    if (script)
                    {   // service stops on time even with Pokemon inside
                        foreach (CharacterMaster m in script.roamers)
                        {
                            if (!m) { continue; }
                            CharacterBody b = m.GetBody();
                            if (b) { NetworkServer.Destroy(b.gameObject); }
                            NetworkServer.Destroy(m.gameObject);
                        }
                    }
                    NetworkServer.Destroy(patch);
                }
                // Only the directors Begin switched off are turned back on.
                foreach (CombatDirector dir in paused)
                {
                    if (dir) { dir.enabled = true; }
                }
                if (stopwatchPaused && Run.instance)
                {
                    Run.instance.SetForcePauseRunStopwatch(false);
                }
                foreach (CharacterMaster m in inside)
                {
                    // drop the Safari invincibility
                    CharacterBody b = m ? m.GetBody() : null;
                    if (b)
                    {
                        if (b.HasBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility))
                        { b.RemoveBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility); }
                        MoveFxMsg.PlaySpecial("__safari", "0", b);
                    }
                    TrainerParty w = m ? TrainerParty.Get(m) : null;
                    // A trainer with party members but nothing out gets a Pokemon sent back out.
                    if (w && w.members.Count > 0 && !w.activeMaster)
                    {   // send the trainer's Pokemon back out when the Safari ends
                        w.SendOut(w.NextHealthy(-1), true);
                    }
                }
                if (announce)
                {   // end banners
                    Plugin.Say("<color=#9be37a><size=115%>PA: Ding-dong! Time's up!</size></color>");
                    Plugin.Say("<color=#9be37a>PA: Your Safari game is over. Thank you for visiting the "
                        + "SAFARI ZONE! Please come again!</color>");
                }
                // The gate is removed with the Safari. The used flag already stops a second Safari
                // this run.
                if (gate) { NetworkServer.Destroy(gate); }
                // bring the cleared monsters back a moment later, gear and all
                if (away.Count > 0 && Run.instance)
                {
                    // A copy is passed because Clear below empties away before the coroutine reads
                    // it.
                    Plugin.Instance.StartCoroutine(BringBack(away.ToList()));
                }
            }
            Clear();
        }

        static System.Collections.IEnumerator BringBack(List<Away> list)
        {
            // Monsters return 1.5 s after the Safari ends.
            yield return new WaitForSeconds(1.5f);
            if (list.Count > 0)
            {
                Plugin.Say("<color=#ff8a6a>The monsters are coming back!</color>");
            }
            int n = 0;
            foreach (var a in list)
            {
                // Skipped if the run ended during the delay.
                if (!Run.instance || !a.prefab) { continue; }
                // ignoreTeamMemberLimit stops a team cap from refusing some of the returns. Each
                // monster comes back on the team it was on.
                CharacterMaster m = new MasterSummon
                {
                    masterPrefab = a.prefab, position = a.pos, rotation = a.rot,
                    ignoreTeamMemberLimit = true, teamIndexOverride = a.team
                }.Perform();
                if (m) { Plugin.Instance.StartCoroutine(Restore(m, a)); }
                // Waits 0.1 s after every third spawn, so 30 monsters take about 1 s.
                if (++n % 3 == 0) { yield return new WaitForSeconds(0.1f); }  // spread the spike
            }
        }

        static System.Collections.IEnumerator Restore(CharacterMaster m, Away a)
        {
            // Waits up to 3 s, in 0.1 s steps, for the new body to appear. With none, nothing is
            // restored.
            for (float t = 0f; t < 3f && m && !m.GetBody(); t += 0.1f)
            {
                yield return new WaitForSeconds(0.1f);
            }
            CharacterBody b = m ? m.GetBody() : null;
            if (!b) { yield break; }
            if (a.equip != EquipmentIndex.None && m.inventory)
            {
                Inventory inv = m.inventory;
                EquipmentLocation loc = new EquipmentLocation
                {
                    slot = inv.activeEquipmentSlot,
                    set = inv.FindBestEquipmentLocationOrCurrent(
                        Inventory.EquipmentLocationQueryArgs.defaultPickup).set
                };
                inv.SetEquipmentIndex(a.equip, loc);
            }
            // give the body a moment after its own init - setting hp too early
            // got overwritten
            yield return new WaitForSeconds(0.2f);
            // Only monsters saved below 99% are changed. The health is never set below 1.
            if (b && b.healthComponent && a.hp < 0.99f)
            {
                // A monster saved at 0.4 with 500 full health comes back at 200.
                b.healthComponent.health = Mathf.Max(1f, b.healthComponent.fullHealth * a.hp);
            }
            // return effect
            if (b) { MoveFxMsg.PlaySpecial("__safariback", "", b); }
        }
    }
}
