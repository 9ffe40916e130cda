/*
 * Keeps one trainer's party of up to six members plus a storage box, and runs the single partner
 * body that fights beside the trainer. Members are data records; SendOut turns one into a summoned
 * master through SpawnMember, and Recall writes its health fraction back before destroying it, so
 * activeIndex and activeMaster together say who is on the field. The static death hook sends
 * faints and kills to each party, which drives experience, levels, evolution and the revive or
 * next-partner coroutines. FixedUpdate runs the server ticks that sync a view to clients, recover
 * fainted members, rescue and nudge bodies, charge the tag-team gauge and use potions. PC messages
 * reorder, store, release or trade members.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace PokeTrainer
{
    /// <summary>
    /// One component per trainer master, created on demand by Get. While enabled it sits in All,
    /// which the death hook and trading search.
    /// </summary>
    public class TrainerParty : MonoBehaviour
    {
        /// <summary>
        /// Party cap: AddCaught and Withdraw never grow members past it; extra members go to the
        /// box or are dropped instead.
        /// </summary>
        public const int MaxSize = 6;

        /// <summary>
        /// Kept in step by OnEnable and OnDisable, so it holds only enabled parties.
        /// </summary>
        public static readonly List<TrainerParty> All = new List<TrainerParty>();

        /// <summary>
        /// Owning master, set by Get when the component is added.
        /// </summary>
        public CharacterMaster trainer;
        /// <summary>
        /// Order matters: activeIndex points into this list, NextHealthy walks it with wrap-around,
        /// and slot numbers from PC and HUD messages index it directly.
        /// </summary>
        public readonly List<PartyMember> members = new List<PartyMember>();
        /// <summary>
        /// Storage beyond the party; box entries never get a body and appear in the view only with
        /// dex, level and shiny.
        /// </summary>
        public readonly List<PartyMember> box = new List<PartyMember>();
        /// <summary>
        /// -1 means no slot. It can still name a slot whose body is gone, which is why most checks
        /// test activeMaster together with it.
        /// </summary>
        public int activeIndex = -1;
        public CharacterMaster activeMaster;
        /// <summary>
        /// Set by both starter paths.
        /// </summary>
        public bool hasStarter;
        public bool gotLegendGift;
        /// <summary>
        /// Makes the starting items a one-time gift, even though OnTrainerBodyStart runs on every
        /// body start.
        /// </summary>
        public bool startingItemsGiven;
        /// <summary>
        /// True only while Recall destroys the body, so OnActiveFainted ignores any death reported
        /// during that destroy.
        /// </summary>
        bool recalling;

        /// <summary>
        /// Cleared by SyncTick once the target dies, so it never points at a dead body for long.
        /// </summary>
        public CharacterBody markedTarget;
        /// <summary>
        /// Counts down in fixed steps; the view is rebuilt and sent every 0.25 s.
        /// </summary>
        float syncTimer;
        /// <summary>
        /// Seconds until the automatic potion may fire again.
        /// </summary>
        float potionCooldown;
        /// <summary>
        /// A caught member waiting for a swap decision: CatchSwap places it, or FixedUpdate lets it
        /// go after pendingUntil.
        /// </summary>
        PartyMember pendingCatch;
        float pendingUntil;

        // TAG TEAM GAUGE
        public float combo;
        float lastComboHit;
        /// <summary>
        /// Earliest time QuickSwap accepts another request.
        /// </summary>
        float nextQuickSwap;
        // Seconds of combat the tag-team gauge takes to fully charge.
        public const float TagCharge = 75f;
        /// <summary>
        /// Makes sure the "ready" line is said once per full gauge; Finisher resets it.
        /// </summary>
        bool readyTold;

        /// <summary>
        /// Longest time a tag-team partner stays out; TagEnd polls it in 0.25 s steps.
        /// </summary>
        public const float TagSeconds = 15f;
        /// <summary>
        /// While set, Finisher refuses a second tag team and the gauge stops charging.
        /// </summary>
        public CharacterMaster tagMaster;
        PartyMember tagMember;

        /// <summary>
        /// Time when Fly may start again; it covers the flight length plus the cooldown.
        /// </summary>
        float flyReady;
        /// <summary>
        /// Throttles the "can't fly" chat lines.
        /// </summary>
        float nextFlyMsg;
        float nextRescue;
        /// <summary>
        /// Consecutive one-second checks that found the partner lost; RescueTick acts at two.
        /// </summary>
        int lostChecks;
        bool evolving;
        /// <summary>
        /// Set by the EvoCancel PC action and polled by Evolve.
        /// </summary>
        bool cancelEvo;
        float nextLevelJingle;

        /// <summary>
        /// A missing trainer or inventory counts as having no balls.
        /// </summary>
        public bool HasBalls
        {
            get
            {
                var inv = trainer ? trainer.inventory : null;
                if (!inv) return false;
                // Checks the four ball kinds 0 to 3 and stops at the first one held.
                for (int t = 0; t < 4; t++)
                    if (inv.GetItemCountPermanent(TrainerItems.BallDef(t)) > 0) return true;
                return false;
            }
        }

        /// <summary>
        /// Returns the existing party, or adds one and binds it to this master.
        /// </summary>
        public static TrainerParty Get(CharacterMaster master)
        {
            var p = master.GetComponent<TrainerParty>();
            if (!p) { p = master.gameObject.AddComponent<TrainerParty>(); p.trainer = master; }
            return p;
        }

        void OnEnable() { All.Add(this); }
        void OnDisable() { All.Remove(this); }

        /// <summary>
        /// Null whenever activeIndex is -1 or past the end, for example right after members shrink.
        /// </summary>
        public PartyMember Active
        {
            get { return activeIndex >= 0 && activeIndex < members.Count ? members[activeIndex] : null; }
        }

        // =================== PARTY MANAGEMENT ===================

        public void OnTrainerBodyStart(CharacterBody body)
        {
            // Starting Poke Balls, potions and revives are given once, before anything else.
            if (!startingItemsGiven)
            {
                // The flag is set before the gifts so the block cannot run twice for this
                // component.
                startingItemsGiven = true;
                // The starting ball count is given as configured; potions and revives only when
                // their setting is positive.
                trainer.inventory.GiveItemPermanent(TrainerItems.PokeBall, Plugin.StartingBalls.Value);
                if (Plugin.StartingPotions.Value > 0) trainer.inventory.GiveItemPermanent(TrainerItems.Potion, Plugin.StartingPotions.Value);
                if (Plugin.StartingRevives.Value > 0) trainer.inventory.GiveItemPermanent(TrainerItems.Revive, Plugin.StartingRevives.Value);
            }

            // Then the partner, checked again after a short delay.
            StartCoroutine(EnsurePartnerOut());
        }

        /// <summary>
        /// Waits 2 s, then makes sure a partner is really out: a live partner is left alone, a
        /// master without a body is destroyed, and the current or next healthy member is sent out
        /// without announcement.
        /// </summary>
        IEnumerator EnsurePartnerOut()
        {
            yield return new WaitForSeconds(2f);
            // A partner that still has its body means nothing needs doing.
            if (activeMaster && activeMaster.hasBody) yield break;

            if (activeMaster)
            {
                NetworkServer.Destroy(activeMaster.gameObject);
                activeMaster = null;
            }
            if (members.Count == 0) yield break;

            // NextHealthy starts after the given slot, so with activeIndex -1 slot 0 is tried
            // first.
            if (Active == null || Active.fainted) activeIndex = NextHealthy(activeIndex);
            if (activeIndex >= 0) SendOut(activeIndex, false);
        }

        /// <summary>
        /// Puts the starter in slot 0 and sends it out, recalling any current partner first so two
        /// bodies never coexist.
        /// </summary>
        public void AddStarter(string dex)
        {
            hasStarter = true;
            if (activeMaster) Recall();
            // kills is set to match level 5 so that later levels, computed from kills, go on from
            // 5 instead of falling back.
            members.Insert(0, new PartyMember { dex = dex, isStarter = true, level = 5, kills = KillsFor(5) });
            SendOut(0, true);
        }

        /// <summary>
        /// Same as AddStarter, but keeps the shiny flag and whether the journey already holds this
        /// member.
        /// </summary>
        public void AddStarterFromPc(string dex, bool shiny, bool alreadySaved)
        {
            hasStarter = true;
            if (activeMaster) Recall();
            members.Insert(0, new PartyMember { dex = dex, shiny = shiny, isStarter = true, level = 5, kills = KillsFor(5), saved = alreadySaved });
            SendOut(0, true);
        }

        /// <summary>
        /// Boxing a member also records it in the journey, once.
        /// </summary>
        public void ToBox(PartyMember m)
        {
            box.Add(m);
            Remember(m);
        }

        // Pokemon put in the PC are recorded in the trainer's journey.
        void Remember(PartyMember m)
        {
            // Members already saved, or without a dex, are not recorded again.
            if (m == null || m.saved || m.dex == null) return;
            // savedThisRun marks a record made during this run; Forget undoes only those.
            m.saved = true; m.savedThisRun = true;
            Journey.Record(trainer, PcSaveMsg.Op.Add, m.dex, m.shiny, "");
        }

        void Forget(PartyMember m)
        {
            // A member saved in an earlier run keeps its saved flag; only this run's record is
            // taken back.
            if (m == null || !m.savedThisRun) return;
            m.saved = false; m.savedThisRun = false;
            Journey.Record(trainer, PcSaveMsg.Op.Remove, m.dex, m.shiny, "");
        }

        /// <summary>
        /// With a full party the catch goes to the box when no drop point is given, or is dropped
        /// as a ball at that point.
        /// </summary>
        public void AddCaught(PartyMember m, Vector3? dropAt = null)
        {
            if (members.Count >= MaxSize)
            {
                if (dropAt == null)
                {
                    ToBox(m);
                    Plugin.Say(Plugin.Trainer(trainer, m.DisplayName + " was sent to Bill's PC."));
                }
                else
                    CaughtBall.Drop(this, m, dropAt.Value);
                return;
            }
            members.Add(m);
            // A new member is sent out at once only if nobody is on the field.
            if (!activeMaster) SendOut(members.Count - 1, true);
        }

        /// <summary>
        /// chose is true when the player declined the catch, false when it timed out.
        /// </summary>
        void ReleasePending(bool chose)
        {
            if (pendingCatch == null) return;
            Plugin.Say(Plugin.Trainer(trainer, chose
                ? "I'll stick with my team. Bye, " + pendingCatch.DisplayName + "!"
                : pendingCatch.DisplayName + " ran back into the wild."));
            pendingCatch = null;
        }

        /// <summary>
        /// Puts the pending catch in slot p in place of the member there; an out-of-range slot
        /// means the player kept the team and the catch is released.
        /// </summary>
        public void CatchSwap(int p)
        {
            if (pendingCatch == null) return;
            if (p < 0 || p >= members.Count) { ReleasePending(true); return; }
            // Whether the replaced member was the one on the field, so the newcomer can take its
            // place.
            bool wasOut = p == activeIndex && activeMaster;
            if (wasOut) Recall();
            var gone = members[p];
            members[p] = pendingCatch;
            pendingCatch = null;
            Plugin.Say(Plugin.Trainer(trainer, "Thanks for everything, " + gone.DisplayName + "! Welcome, " + members[p].DisplayName + "!"));
            Voice.Say("stadium.swap", 0.5f, false, trainer);
            // The newcomer is sent out only when it can fight.
            if (wasOut && !members[p].fainted) SendOut(p, true);
        }

        /// <summary>
        /// Leaves every field as it was when in the safari, when the trainer has no body, or when
        /// the index is bad, the member fainted or its master prefab is unknown.
        /// </summary>
        public void SendOut(int index, bool announce)
        {
            if (Safari.InSafari(trainer)) return;
            var body = trainer ? trainer.GetBody() : null;
            if (!body || index < 0 || index >= members.Count) return;
            var m = members[index];
            if (m.fainted) return;
            if (!MasterCatalog.FindMasterPrefab(m.MasterName)) return;

            // Duplicate guard: any other partner of this trainer is removed first.
            // A tag-team partner is exempt -- it is recalled by itself.
            foreach (var other in Object.FindObjectsOfType<PartnerMoves>())
                if (other && other.party == this &&
                    (!activeMaster || other.gameObject != activeMaster.gameObject) &&
                    !other.GetComponent<TagTeamMark>())
                {
                    // The found partner's body is destroyed first, then its master.
                    var omaster = other.GetComponent<CharacterMaster>();
                    var obody = omaster ? omaster.GetBody() : null;
                    if (obody) NetworkServer.Destroy(obody.gameObject);
                    NetworkServer.Destroy(other.gameObject);
                }

            // A master left without a body is cleared too.
            if (activeMaster && !activeMaster.GetBody()) { NetworkServer.Destroy(activeMaster.gameObject); activeMaster = null; }

            // Spawn point is the ground 3 units ahead of the trainer's feet, lifted half a unit.
            var pos = Plugin.GroundAt(body.footPosition + body.transform.forward * 3f) + Vector3.up * 0.5f;
            var master = SpawnMember(m, pos, body);
            if (!master) return;
            // activeIndex and activeMaster change only after a successful spawn.
            activeIndex = index;
            activeMaster = master;
            if (announce) Plugin.Say(MoveList(m));

            if (announce) Voice.Reply("ash.sendout", 0.8f, 1.3f);

            // The cry waits until the new body is ready and plays even for silent send-outs.
            StartCoroutine(Pokedex.CryWhenReady(master.GetBody(), Cry.Kind.Name, 1f));
            if (announce)
                Plugin.Say(Plugin.Trainer(trainer, "Go! " + m.DisplayName + "! <color=#aaaaaa>(Lv. " + m.level + ")</color>"));
        }

        /// <summary>
        /// Summons the member as a player-team minion of the trainer, copying the trainer's items
        /// except world-unique ones, then adds config strength, level stacks, elite equipment,
        /// stored health and the partner components. Also used by Finisher for the tag partner.
        /// </summary>
        CharacterMaster SpawnMember(PartyMember m, Vector3 pos, CharacterBody body)
        {
            var masterPrefab = MasterCatalog.FindMasterPrefab(m.MasterName);
            if (!masterPrefab) return null;

            var master = new MasterSummon
            {
                masterPrefab = masterPrefab,
                position = pos,
                rotation = Quaternion.LookRotation(body.transform.forward),
                summonerBodyObject = body.gameObject,
                ignoreTeamMemberLimit = true,
                teamIndexOverride = TeamIndex.Player,
                inventoryToCopy = trainer.inventory,
                inventoryItemCopyFilter = CopyFilter,
            }.Perform();
            // A failed summon returns null and adds nothing.
            if (!master) return null;

            // Send-out effect, different for shinies.
            var fx = GarterioArt.SpawnEffect(m.shiny);
            // The effect spawns only when the effect catalog knows the prefab.
            if (fx && EffectCatalog.FindEffectIndexFromPrefab(fx) != EffectIndex.Invalid)
                EffectManager.SpawnEffect(fx, new EffectData { origin = pos, scale = 1f }, false);

            // Base partner strength from the config.
            int partnerHp = Mathf.RoundToInt(Plugin.PartnerHealth.Value * 10f);
            // Config values are scaled by ten and rounded, so a setting of 1.25 gives 13 stacks;
            // zero or negative gives none.
            int partnerDmg = Mathf.RoundToInt(Plugin.PartnerDamage.Value * 10f);
            if (partnerHp > 0) master.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, partnerHp);
            if (partnerDmg > 0) master.inventory.GiveItemPermanent(RoR2Content.Items.BoostDamage, partnerDmg);

            // Extra stat stacks for its level.
            int stacks = LevelStacks(m.level);
            // LevelStacks rounds (level - 1) * 0.3, so level 5 gets 1 stack and level 50 gets
            // round(14.7) = 15.
            if (stacks > 0)
            {
                master.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, stacks);
                master.inventory.GiveItemPermanent(RoR2Content.Items.BoostDamage, stacks);
            }

            // The elite equipment goes into the active equipment slot.
            if (m.elite != EquipmentIndex.None)
            {
                var elInv = master.inventory;
                var loc = new EquipmentLocation { slot = elInv.activeEquipmentSlot,
                    @set = elInv.FindBestEquipmentLocationOrCurrent(ref Inventory.EquipmentLocationQueryArgs.defaultPickup).@set };
                elInv.SetEquipmentIndex(m.elite, ref loc);
            }

            // Stored health below full is applied after a short delay; 0.999 tolerates rounding
            // near full.
            if (m.hp < 0.999f) StartCoroutine(ApplyHpLater(master, m.hp));
            if (m.dex != null) StartCoroutine(Pokedex.TagWhenReady(master, m.dex, m.shiny));

            // PartnerMoves links the body back to this party and member; the duplicate guard in
            // SendOut and BuildView find partners through it.
            var moves = master.gameObject.AddComponent<PartnerMoves>();
            moves.party = this;
            moves.member = m;

            master.gameObject.AddComponent<Bodyguard>().trainer = trainer;

            return master;
        }

        /// <summary>
        /// Item filter for the summon: unknown items and items tagged WorldUnique are not copied.
        /// </summary>
        static bool CopyFilter(ItemIndex index)
        {
            var def = ItemCatalog.GetItemDef(index);
            return def && !def.ContainsTag(ItemTag.WorldUnique);
        }

        /// <summary>
        /// After 0.25 s sets health to the stored fraction, at least 1; with frac 0.4 and 500 full
        /// health that is 200.
        /// </summary>
        IEnumerator ApplyHpLater(CharacterMaster master, float frac)
        {
            yield return new WaitForSeconds(0.25f);
            var body = master ? master.GetBody() : null;
            if (body && body.healthComponent) body.healthComponent.Networkhealth = Mathf.Max(1f, body.healthComponent.fullHealth * frac);
        }

        /// <summary>
        /// Saves the partner's combined health fraction onto its member, then destroys body and
        /// master. activeIndex is kept, so later send-outs can start from that slot.
        /// </summary>
        public void Recall()
        {
            if (!activeMaster) return;
            var body = activeMaster.GetBody();
            if (Active != null && body && body.healthComponent) Active.hp = body.healthComponent.combinedHealthFraction;

            // While recalling, the body's death is not treated as a faint.
            recalling = true;
            // The effect plays before the body is destroyed, because it is placed on that body.
            if (body) MoveFxMsg.PlaySpecial("__recall", "", body);
            if (body) NetworkServer.Destroy(body.gameObject);
            NetworkServer.Destroy(activeMaster.gameObject);
            activeMaster = null;
            recalling = false;
        }

        /// <summary>
        /// Scans every member once, starting after from and wrapping back to from itself. With 4
        /// members and from 2 it tries 3, 0, 1, 2; from -1 tries 0 to 3. Returns -1 when all
        /// fainted, and an empty list skips the loop so the modulo never divides by zero.
        /// </summary>
        public int NextHealthy(int from)
        {
            for (int i = 1; i <= members.Count; i++)
            {
                int idx = ((from < 0 ? -1 : from) + i) % members.Count;
                if (!members[idx].fainted) return idx;
            }
            return -1;
        }

        // ==================== COMMANDS ====================

        public void SetMark(CharacterBody target)
        {
            // A missing or dead target clears the mark instead.
            markedTarget = target && target.healthComponent && target.healthComponent.alive ? target : null;

            // Marking a monster provokes it.
            if (markedTarget) Roamer.Provoke(markedTarget);

            if (markedTarget && activeMaster)
            {
                // Every AI on the partner is pointed at the mark and keeps its attention on it for
                // 3 s.
                foreach (var ai in activeMaster.GetComponents<BaseAI>())
                {
                    ai.currentEnemy.gameObject = markedTarget.gameObject;
                    ai.currentEnemy.bestHurtBox = markedTarget.mainHurtBox;
                    ai.enemyAttention = 3f;
                }
            }
        }

        // =================== TAG TEAM ===================
        // The gauge charges while a partner is out. At full, a second partner
        // joins the fight for a short while.

        public void AddCombo() { }
        /// <summary>
        /// Ignores bad slots and the slot already out, and accepts at most one request every 0.6 s.
        /// </summary>
        public void QuickSwap(int slot)
        {
            if (slot < 0 || slot >= members.Count || (slot == activeIndex && activeMaster) || Time.time < nextQuickSwap) return;
            nextQuickSwap = Time.time + 0.6f;
            SendSlot(slot);
        }

        // Needs a full gauge. Tags the chosen (or else highest-level healthy) partner.
        public void Finisher(CharacterBody target, int slot = -1)
        {
            // Needs a full gauge, combo at least max(1, FinisherHits), a partner out, no tag team
            // running and no evolution in progress.
            if (evolving || !activeMaster || tagMaster || combo < Mathf.Max(1, Plugin.FinisherHits.Value)) return;
            var body = trainer ? trainer.GetBody() : null;
            if (!body) return;

            // The HUD pick wins when that pokemon is healthy and off the field...
            int idx = (slot >= 0 && slot < members.Count && slot != activeIndex && !members[slot].fainted) ? slot : -1;
            // ...otherwise the strongest healthy backup answers.
            if (idx < 0)
                for (int i = 0; i < members.Count; i++)
                    if (i != activeIndex && !members[i].fainted && (idx < 0 || members[i].level > members[idx].level))
                        idx = i;
            // No healthy member off the field means no tag team, and the gauge is kept.
            if (idx < 0) { Plugin.Say(Plugin.Trainer(trainer, "<color=#aaaaaa>No one else is ready for a tag team!</color>")); return; }
            // Example: with the active member in slot 0 and healthy backups at levels 12 and 20,
            // the level 20 one answers.
            var m = members[idx];

            // Partner materializes at your side; the active one stays in the fight too.
            Vector3 side = body.transform.right * (Random.value < 0.5f ? 2.5f : -2.5f);
            // Spawn point is 2.5 units to a random side and 2 units ahead of the trainer.
            var spawned = SpawnMember(m, Plugin.GroundAt(body.footPosition + side + body.transform.forward * 2f) + Vector3.up * 0.5f, body);
            if (!spawned) return;

            // The gauge is spent only after the spawn worked.
            combo = 0f; readyTold = false;
            tagMaster = spawned; tagMember = m;
            // TagTeamMark keeps this body safe from the duplicate guard in SendOut.
            spawned.gameObject.AddComponent<TagTeamMark>();
            StartCoroutine(Pokedex.CryWhenReady(spawned.GetBody(), Cry.Kind.Name, 1f));
            Plugin.Say("<color=#ffd24d><size=120%>TAG TEAM! " + Active?.DisplayName + " and " + m.DisplayName + "!</size></color>");
            Voice.Say("stadium.finisher", 1f, true, trainer);
            if (trainer.GetBody()) MoveFxMsg.PlaySpecial("__tagteam", m.DisplayName, trainer.GetBody());
            // TagEnd owns the rest of this partner's life.
            StartCoroutine(TagEnd(spawned, m));
        }

        /// <summary>
        /// Polls every 0.25 s for at most TagSeconds (60 polls at 15 s), stopping early if the
        /// master is gone or the body is missing or dead; then saves health, marks a faint, and
        /// removes the body.
        /// </summary>
        IEnumerator TagEnd(CharacterMaster tm, PartyMember m)
        {
            for (float t = 0f; t < TagSeconds && tm; t += 0.25f)
            {
                var b = tm.GetBody();
                if (!b || !b.healthComponent || !b.healthComponent.alive) break;
                yield return new WaitForSeconds(0.25f);
            }
            if (tm)
            {
                var b = tm.GetBody();
                // A dead tag partner is marked fainted with a time, so RestTick can bring it back
                // later.
                if (b && b.healthComponent) { m.hp = b.healthComponent.alive ? b.healthComponent.combinedHealthFraction : 0f; if (!b.healthComponent.alive) { m.fainted = true; m.faintedAt = Time.time; } }
                if (b) MoveFxMsg.PlaySpecial("__recall", "", b);
                Plugin.Say(Plugin.Trainer(trainer, m.DisplayName + ", great work! Come back!"));
                if (b) NetworkServer.Destroy(b.gameObject);
                NetworkServer.Destroy(tm.gameObject);
            }
            // Fields are cleared only if they still refer to this tag master.
            if (tagMaster == tm) { tagMaster = null; tagMember = null; }
        }

        // ==================== FLY ====================

        public void Fly(CharacterBody body)
        {
            // No new flight while the body is already riding.
            if (!body || body.GetComponent<Ride>()) return;
            var flyer = Ride.FlyerIn(this);
            // Without a flyer in the party, a hint is said at most every 5 s.
            if (flyer == null) { if (Time.time > nextFlyMsg) { nextFlyMsg = Time.time + 5f; Plugin.Say(Plugin.Trainer(trainer, "<color=#aaaaaa>Nobody in my party knows Fly yet.</color>")); } return; }
            if (Time.time < flyReady) { if (Time.time > nextFlyMsg) { nextFlyMsg = Time.time + 3f; Plugin.Say(Plugin.Trainer(trainer, "<color=#aaaaaa>Fly needs a rest. " + Mathf.CeilToInt(flyReady - Time.time) + "s</color>")); } return; }
            // The cooldown has a floor of 5 s; with a 20 s cooldown and 10 s flights the next
            // flight is allowed 30 s after this one starts.
            flyReady = Time.time + Mathf.Max(5f, Plugin.FlyCooldown.Value) + Plugin.FlySeconds.Value;
            Ride.ServerStart(body, this);
        }

        // ============================= PC =============================

        public void PcAction(PcMsg.Act act, int p, int b)
        {
            // p indexes the party and b the box; each action checks the ones it needs.
            bool okP = p >= 0 && p < members.Count;
            bool okB = b >= 0 && b < box.Count;

            switch (act)
            {
                // These four actions return directly and skip the automatic send-out at the end.
                case PcMsg.Act.SafariBait: Safari.Throw(trainer ? trainer.GetBody() : null, false); return;
                case PcMsg.Act.SafariRock: Safari.Throw(trainer ? trainer.GetBody() : null, true); return;
                case PcMsg.Act.EvoCancel:  if (evolving) cancelEvo = true; return;
                case PcMsg.Act.Shield:     MenuShield.Server(trainer ? trainer.GetBody() : null, p == 1); return;

                case PcMsg.Act.CatchSwap:
                    CatchSwap(p);
                    break;

                case PcMsg.Act.Swap:
                    // A swap needs both slots valid and refuses the member that is on the field.
                    if (!okP || !okB) return;
                    if (p == activeIndex && activeMaster) { Plugin.Say(Plugin.Trainer(trainer, members[p].DisplayName + " is out fighting! Call it back first.")); return; }
                    var goToBox = members[p];
                    members[p] = box[b];
                    box[b] = goToBox;
                    // The boxed member is recorded in the journey, and the one taken out has this
                    // run's record removed.
                    Remember(goToBox);
                    Forget(members[p]);
                    Plugin.Say(Plugin.Trainer(trainer, "Sent " + goToBox.DisplayName + " to the PC and took out " + members[p].DisplayName + "!"));
                    break;

                case PcMsg.Act.Deposit:
                    // Depositing always leaves at least one member in the party.
                    if (!okP || members.Count <= 1) { Plugin.Say(Plugin.Trainer(trainer, "I need at least one Pokemon with me!")); return; }
                    if (p == activeIndex && activeMaster) { Plugin.Say(Plugin.Trainer(trainer, members[p].DisplayName + " is out fighting! Call it back first.")); return; }
                    // ToBox runs before RemoveMember so the message can still read the member from
                    // members[p].
                    ToBox(members[p]);
                    Plugin.Say(Plugin.Trainer(trainer, members[p].DisplayName + " went to the PC."));
                    RemoveMember(p);
                    break;

                case PcMsg.Act.Withdraw:
                    // Refused when the box slot is invalid or the party is full.
                    if (!okB || members.Count >= MaxSize) { Plugin.Say(Plugin.Trainer(trainer, "My party's full! Swap someone out instead.")); return; }
                    members.Add(box[b]);
                    box.RemoveAt(b);
                    Forget(members[members.Count - 1]);
                    Plugin.Say(Plugin.Trainer(trainer, members[members.Count - 1].DisplayName + " joined the party!"));
                    if (!activeMaster) SendOut(members.Count - 1, true);
                    break;

                case PcMsg.Act.ReleaseParty:
                    // Releasing never empties the party and refuses the member on the field.
                    if (!okP || members.Count <= 1) { Plugin.Say(Plugin.Trainer(trainer, "I can't let my last Pokemon go!")); return; }
                    if (p == activeIndex && activeMaster) { Plugin.Say(Plugin.Trainer(trainer, members[p].DisplayName + " is out fighting! Call it back first.")); return; }
                    Plugin.Say(Plugin.Trainer(trainer, members[p].DisplayName + " was released. Bye-bye, " + members[p].DisplayName + "!"));
                    RemoveMember(p);
                    break;

                case PcMsg.Act.ReleaseBox:
                    // A box release only removes the entry; the journey is not touched.
                    if (!okB) return;
                    Plugin.Say(Plugin.Trainer(trainer, box[b].DisplayName + " was released. Bye-bye!"));
                    box.RemoveAt(b);
                    break;

                case PcMsg.Act.TradeParty:
                case PcMsg.Act.TradeBox:
                    TrainerParty other = null;
                    // The trade goes to the first other party in All that has a trainer.
                    foreach (var x in All) if (x && x != this && x.trainer) { other = x; break; }
                    if (!other) { Plugin.Say(Plugin.Trainer(trainer, "There's no other Trainer to trade with.")); return; }
                    PartyMember sent;
                    if (act == PcMsg.Act.TradeParty)
                    {
                        if (!okP || members.Count <= 1) { Plugin.Say(Plugin.Trainer(trainer, "I can't trade away my last Pokemon!")); return; }
                        // Trading the member on the field recalls it first.
                        if (p == activeIndex && activeMaster) Recall();
                        sent = members[p];
                        RemoveMember(p);
                    }
                    else
                    {
                        if (!okB) return;
                        sent = box[b];
                        box.RemoveAt(b);
                    }
                    // Cleared so the receiver treats it as neither a starter nor an already saved
                    // member.
                    sent.isStarter = false;
                    sent.saved = false;
                    Plugin.Say("<color=#9ad0ff>" + trainer.GetBody()?.GetUserName() + " traded " + sent.DisplayName + " to " + other.trainer.GetBody()?.GetUserName() + "!</color>");
                    // The receiver boxes it when its party is full.
                    other.AddCaught(sent);
                    break;
            }

            // After any action that leaves nobody out, the first healthy member from slot 0 is
            // sent.
            if (!activeMaster)
            {
                int next = NextHealthy(-1);
                if (next >= 0) SendOut(next, true);
            }
        }

        /// <summary>
        /// Keeps activeIndex on the same member: with activeIndex 3, removing slot 1 makes it 2;
        /// removing the active slot makes it -1.
        /// </summary>
        void RemoveMember(int p)
        {
            members.RemoveAt(p);
            if (activeIndex > p) activeIndex--;
            else if (activeIndex == p) activeIndex = -1;
            // Clamp for the case where the index ends up past the shortened list.
            if (activeIndex >= members.Count) activeIndex = members.Count - 1;
        }

        /// <summary>
        /// Choosing the slot that is already out recalls it; any other healthy slot replaces the
        /// current partner.
        /// </summary>
        public void SendSlot(int slot)
        {
            if (slot < 0 || slot >= members.Count) return;
            var m = members[slot];
            if (slot == activeIndex && activeMaster)
            {
                Plugin.Say(Plugin.Trainer(trainer, m.DisplayName + ", come back!"));
                Voice.Say("stadium.swap", 0.5f, false, trainer);
                Recall();
                return;
            }
            if (m.fainted) { Plugin.Say(Plugin.Trainer(trainer, m.DisplayName + " has fainted! It needs a rest, or a Pokemon Center.")); return; }
            // The tag partner cannot be sent out a second time.
            if (tagMaster && m == tagMember) { Plugin.Say(Plugin.Trainer(trainer, "<color=#aaaaaa>" + m.DisplayName + " is already out for the tag team!</color>")); return; }
            if (Active != null && activeMaster) { Plugin.Say(Plugin.Trainer(trainer, Active.DisplayName + ", come back!")); Voice.Say("stadium.swap", 0.5f, false, trainer); }
            // Recall does nothing when nobody is out.
            Recall();
            SendOut(slot, true);
        }

        // =================== RECALL PROTECTIONS ===================

        // A partner that falls under the map is brought back beside the trainer. Checked once a second.
        void RescueTick()
        {
            // Server only, at most once a second.
            if (!NetworkServer.active || Time.time < nextRescue) return;
            nextRescue = Time.time + 1f;
            var body = activeMaster ? activeMaster.GetBody() : null;
            var tb = trainer ? trainer.GetBody() : null;
            if (!body || !tb || body.isFlying) return;

            // Lost means the feet are more than 12 units below the trainer's and no world geometry
            // lies within 150 units below a point just above its core.
            bool lost = body.footPosition.y < tb.footPosition.y - 12f
                && !Physics.Raycast(body.corePosition + Vector3.up * 0.5f, Vector3.down, 150f, LayerIndex.world.mask);
            // Two consecutive checks before acting.
            lostChecks = lost ? lostChecks + 1 : 0;
            // Two lost checks in a row teleport it 2.5 units in front of the trainer.
            if (lostChecks >= 2)
            {
                lostChecks = 0;
                Bodyguard.Teleports++;
                // Uses the facing direction when the trainer has one, otherwise the transform.
                var back = tb.characterDirection ? tb.characterDirection.forward : tb.transform.forward;
                RoR2.TeleportHelper.TeleportBody(body, Plugin.GroundAt(tb.footPosition + back * 2.5f) + Vector3.up * 0.5f, false);
                Plugin.Log.LogInfo(body.GetDisplayName() + " fell under the map; brought it back.");
            }
        }

        // Pokemon bodies overlapping the trainer are pushed off to the side.
        void NudgeTick()
        {
            // Runs each fixed step on the server for every living body near the trainer, not only
            // this party's partners.
            if (!NetworkServer.active || !trainer) return;
            var body = trainer.GetBody();
            if (!body) return;

            var mypoint = body.footPosition;
            foreach (var rb in CharacterBody.readOnlyInstancesList)
            {
                // Flyers, bosses, champions, bodies without a motor and dead bodies are never
                // pushed.
                if (!rb || rb == body || rb.isFlying || rb.isBoss || rb.isChampion || !rb.characterMotor || !rb.healthComponent || !rb.healthComponent.alive) continue;
                // Only bodies with PokemonVisual are pushed, and none while a capture is running
                // on them.
                if (!rb.GetComponent<PokemonVisual>() || Capture.InProgress(rb)) continue;
                Vector3 diff = rb.footPosition - mypoint;
                // Bodies more than 2 units above or below the feet are ignored.
                if (Mathf.Abs(diff.y) > 2f) continue;
                diff.y = 0f;
                // Push range is both radii plus 0.5; radii 1 and 0.8 give 2.3.
                float range = body.radius + rb.radius + 0.5f;
                if (diff.sqrMagnitude > range * range) continue;

                // A body exactly on top of the trainer is pushed toward the trainer's right.
                if (diff.sqrMagnitude < 0.01f) diff = body.transform.right;
                float u = (range - diff.magnitude) / range;   // deep overlap pushes harder
                // u runs from 0 at the range edge to 1 at full overlap, so speed goes from 2 to 8
                // units per second; at 1.15 out of 2.3, u is 0.5 and the speed 5.
                rb.characterMotor.rootMotion += diff.normalized * (2f + 6f * u) * Time.fixedDeltaTime;
            }
        }

        // Benched Pokémon come back from a faint after a while
        void RestTick()
        {
            // Server only; the member on the field is skipped, and a FaintRecovery of 0 turns
            // recovery off.
            if (!NetworkServer.active || !trainer) return;
            for (int i = 0; i < members.Count; i++)
            {
                var m = members[i];
                if (i == activeIndex && activeMaster) continue;
                if (m.fainted && Plugin.FaintRecovery.Value > 0f && Time.time - m.faintedAt >= Plugin.FaintRecovery.Value)
                {
                    // A recovered member comes back at half health.
                    m.fainted = false; m.hp = 0.5f;
                    Plugin.Say(Plugin.Trainer(trainer, m.DisplayName + " is back on its feet!"));
                    // The first member that recovers is sent out if nobody is on the field.
                    if (!activeMaster) SendOut(i, true);
                }
            }
        }

        void SyncTick()
        {
            if (!NetworkServer.active || !trainer) return;

            // Marks are cleared server-side so the badge never lingers on a corpse.
            if (markedTarget && (!markedTarget.healthComponent || !markedTarget.healthComponent.alive)) markedTarget = null;

            // Mark cleanup runs every fixed step; the view is built only when the 0.25 s timer
            // runs out.
            syncTimer -= Time.fixedDeltaTime;
            if (syncTimer > 0f) return;
            syncTimer = 0.25f;
            var body = trainer.GetBody();
            if (!body) return;

            var view = BuildView();
            PartyView.ByTrainer[body.netId] = view;   // host has no loopback; HUD reads this directly
            // Single player skips the network message; the table above is enough.
            if (!RoR2Application.isInSinglePlayer)
                new PartySyncMsg { trainer = body.netId, view = view }.Send(NetworkDestination.Clients);
        }

        /// <summary>
        /// The active slot is -1 whenever no partner master exists, even if activeIndex is set.
        /// </summary>
        public PartyView BuildView()
        {
            var v = new PartyView();
            v.active = activeMaster ? activeIndex : -1;
            var body = activeMaster ? activeMaster.GetBody() : null;

            for (int i = 0; i < members.Count; i++)
            {
                var m = members[i];
                float hp = m.hp;
                // The slot on the field shows live health; others show their stored fraction.
                if (i == activeIndex && body && body.healthComponent) hp = body.healthComponent.combinedHealthFraction;
                // When dex is null, rawMaster is shown instead.
                v.members.Add(new PartyView.Slot { dex = m.dex ?? m.rawMaster, level = m.level, hp = hp, fainted = m.fainted, shiny = m.shiny, saved = m.saved, priority = m.priority });
            }
            foreach (var m in box) v.box.Add(new PartyView.Slot { dex = m.dex ?? m.rawMaster, level = m.level, shiny = m.shiny });

            var pm = activeMaster ? activeMaster.GetComponent<PartnerMoves>() : null;
            // Move readiness reads 1 for every move when no partner is out.
            for (int i = 0; i < 4; i++) v.moveReady[i] = pm ? pm.ReadyFraction(i) : 1f;
            v.mark = markedTarget ? markedTarget.netId : NetworkInstanceId.Invalid;   // invalid = none
            // The gauge is sent as a 0 to 1 fraction; with FinisherHits 20 and combo 10 it is 0.5.
            v.combo = Mathf.Clamp01(combo / Mathf.Max(1, Plugin.FinisherHits.Value));
            return v;
        }

        // ======================== BATTLE STYLE =====================

        public void SwapNext()
        {
            // NextHealthy can come back to the active slot itself when it is the only healthy one.
            int next = NextHealthy(activeIndex);
            if (next < 0) { Plugin.Say(Plugin.Trainer(trainer, "Everyone's fainted... hang in there, guys!")); return; }
            if (next == activeIndex && activeMaster) { Plugin.Say(Plugin.Trainer(trainer, "There's no one else to send out!")); return; }
            if (Active != null && activeMaster) { Plugin.Say(Plugin.Trainer(trainer, Active.DisplayName + ", come back!")); Voice.Say("stadium.swap", 0.5f, false, trainer); }
            Recall();
            SendOut(next, true);
        }

        /// <summary>
        /// Builds a chat line of the moves numbered from 1, with the priority move colored and
        /// starred, after the name and types.
        /// </summary>
        public static string MoveList(PartyMember m)
        {
            var set = Moves.SetFor(m.dex);
            var parts = new List<string>();
            for (int i = 0; i < set.moves.Length; i++)
            {
                var s = "[" + (i + 1) + "] " + set.moves[i].name;
                parts.Add(i == m.priority ? "<color=#ffd24d>" + s + " ★</color>" : s);
            }
            var types = string.Join("/", set.types);
            return "<color=#aaaaaa>" + m.DisplayName + " (" + types + "):</color> " + string.Join("  ", parts);
        }

        public void SetPriority(int i)
        {
            var m = Active;
            if (m == null) return;
            var set = Moves.SetFor(m.dex);
            // Out-of-range choices are clamped; with 4 moves, 7 becomes 3.
            m.priority = Mathf.Clamp(i, 0, set.moves.Length - 1);
            Plugin.Say(Plugin.Trainer(trainer, m.DisplayName + ", focus on " + set.moves[m.priority].name + "!"));
            Plugin.Say(MoveList(m));
        }

        // Orders the partner to attack a target.
        public void CommandAttack(CharacterBody target)
        {
            // The partner gets a 4 s WarCry buff even when no target is given.
            if (!activeMaster) return;
            var pb = activeMaster.GetBody();
            if (pb) pb.AddTimedBuff(RoR2Content.Buffs.WarCryBuff, 4f);
            if (!target) return;
            foreach (var ai in activeMaster.GetComponents<BaseAI>())
            {
                ai.currentEnemy.gameObject = target.gameObject;
                ai.currentEnemy.bestHurtBox = target.mainHurtBox;
                ai.enemyAttention = 4f;
            }
            if (Active != null) { Plugin.Say(Plugin.Trainer(trainer, Active.DisplayName + ", attack!")); Voice.Say("ash.command", 0.6f, false, trainer); }
            var pm = activeMaster.GetComponent<PartnerMoves>();
            // Then the priority move is used at once on the target.
            if (pm) pm.UsePriorityNow(target);
        }

        /// <summary>
        /// Heals and unfaints every party member, not the box, and sends slot 0 when nobody is out.
        /// </summary>
        public void HealAll()
        {
            foreach (var m in members) { m.fainted = false; m.hp = 1f; }
            var body = activeMaster ? activeMaster.GetBody() : null;
            if (body && body.healthComponent) body.healthComponent.HealFraction(1f, default);
            if (!activeMaster && members.Count > 0) SendOut(0, true);
        }

        // ======================== UPDATE ========================

        void FixedUpdate()
        {
            // Server only: an expired pending catch runs back to the wild.
            if (pendingCatch != null && Time.time > pendingUntil && NetworkServer.active) ReleasePending(false);

            SyncTick();
            RestTick();
            RescueTick();
            NudgeTick();

            // Gauge charges steadily while a partner is out.
            if (activeMaster && !tagMaster)
                combo = Mathf.Min(Mathf.Max(1, Plugin.FinisherHits.Value), combo + Time.fixedDeltaTime * Mathf.Max(1, Plugin.FinisherHits.Value) / TagCharge);
            // The charge above adds FinisherHits/TagCharge per second up to FinisherHits, so it
            // fills in 75 s whatever FinisherHits is; then "ready" is said once.
            if (!readyTold && combo >= Mathf.Max(1, Plugin.FinisherHits.Value) && trainer)
            {
                readyTold = true;
                Plugin.Say(Plugin.Trainer(trainer, "Tag team is ready! <color=#aaaaaa>[" + Plugin.FinisherKey.Value + " / pad B]</color>"));
            }

            // The potion logic below runs only on the server with a partner out.
            if (!NetworkServer.active || !activeMaster || !trainer) return;

            potionCooldown -= Time.fixedDeltaTime;
            if (potionCooldown > 0f) return;

            var body = activeMaster.GetBody();
            if (!body || !body.healthComponent || !body.healthComponent.alive) return;

            // Below 35% health, one potion heals half of full health, followed by a 3 s cooldown.
            if (body.healthComponent.combinedHealthFraction < 0.35f && trainer.inventory.GetItemCountPermanent(TrainerItems.Potion) > 0)
            {
                trainer.inventory.RemoveItemPermanent(TrainerItems.Potion, 1);
                body.healthComponent.HealFraction(0.5f, default);
                potionCooldown = 3f;
                Plugin.Say(Plugin.Trainer(trainer, "Used a Potion on " + Active?.DisplayName + "!"));
            }
        }

        // ============ TRAINER POKÉMON KO VOICE ============
        // "Stadium" style battle voice when a partner knocks out a Pokemon.
        public static void OnCharacterDeathGlobal(DamageReport report)
        {
            // Server-side death hook: plays battle voices and cries, then tells each party about a
            // faint of its partner or a kill by its partner or trainer.
            if (!NetworkServer.active) return;

            var victim = report.victimBody;
            // The KO voice needs a tagged victim, other than the last caught body, killed by some
            // party's active partner.
            if (victim && victim != Capture.LastCaught && Pokedex.TagOf(report.victimMaster) != null
                && All.Any(p => p && p.activeMaster && p.activeMaster == report.attackerMaster))
            {
                // A final hit of at least 80% of full combined health counts as a one-hit KO.
                bool ohKo = victim.healthComponent && report.damageDealt >= victim.healthComponent.fullCombinedHealth * 0.8f;
                Voice.Say(ohKo ? "stadium.ohko" : "stadium.ko", ohKo ? 0.5f : 0.2f, false, Voice.OwnerOf(report.attackerBody));
            }

            // Faint cries of player-team bodies are louder.
            if (victim && victim != Capture.LastCaught && victim.GetComponent<PokemonVisual>())
                Cry.Server(victim, Cry.Kind.Faint, victim.teamComponent && victim.teamComponent.teamIndex == TeamIndex.Player ? 1f : 0.5f);

            // Our own partners faint, or pick up the odd kill on the way.
            foreach (var p in All.ToArray())
            {
                // Parties with nobody out are skipped.
                if (!p.activeMaster) continue;
                // A kill by the trainer also counts for the active partner; XpFor is told whether
                // the victim is tagged.
                if (report.victimMaster == p.activeMaster) p.OnActiveFainted();
                else if (report.attackerMaster == p.activeMaster || (report.attackerMaster == p.trainer && report.attackerMaster))
                    p.OnActiveKill(XpFor(victim, Pokedex.TagOf(report.victimMaster) != null));
            }
        }

        /// <summary>
        /// Marks the active member fainted, then uses a Revive, a Max Revive, or sends the next
        /// healthy member.
        /// </summary>
        void OnActiveFainted()
        {
            if (recalling) return; // our own recall, not a real faint
            PartyMember m = Active;
            // activeMaster is cleared but activeIndex kept, so the revive targets the same slot.
            activeMaster = null;
            if (m == null) return;
            m.fainted = true;
            m.hp = 0f;
            m.faintedAt = Time.time;
            Telemetry.PartnerFaints++;
            Telemetry.Log("EVENT partner fainted " + m.DisplayName + " lv" + m.level);
            Plugin.Say(Plugin.Trainer(trainer, m.DisplayName + " fainted!"));
            // The fainted member is already marked, so this counts only the others still standing.
            int left = members.Count(x => !x.fainted);
            // One standing, none standing, or more than one each pick a different call.
            string call = left == 1 ? "stadium.lastone" : left == 0 ? "stadium.noreserve" : "stadium.partnerdown";
            Voice.Say(call, 1f, true, trainer);
            Voice.Reply("ash.faint", 0.9f, 1.9f);

            // Revives work in the field too
            var inv = trainer.inventory;
            // A Revive is used before a Max Revive; they restore half and full health.
            if (inv.GetItemCountPermanent(TrainerItems.Revive) > 0)
            {
                inv.RemoveItemPermanent(TrainerItems.Revive, 1);
                StartCoroutine(ReviveLater(activeIndex, 0.5f, "Revive"));
            }
            else if (inv.GetItemCountPermanent(TrainerItems.MaxRevive) > 0)
            {
                inv.RemoveItemPermanent(TrainerItems.MaxRevive, 1);
                StartCoroutine(ReviveLater(activeIndex, 1f, "Max Revive"));
            }
            else StartCoroutine(SendNextLater());
        }

        /// <summary>
        /// After 2 s unfaints the slot and sends it out if nobody else took the field; the slot is
        /// checked only against the list bounds.
        /// </summary>
        IEnumerator ReviveLater(int index, float hp, string itemName)
        {
            yield return new WaitForSeconds(2f);
            if (index < 0 || index >= members.Count) yield break;
            members[index].fainted = false;
            members[index].hp = hp;
            Plugin.Say(Plugin.Trainer(trainer, "Used a " + itemName + "!"));
            if (!activeMaster) SendOut(index, true);
        }

        /// <summary>
        /// After 2 s sends the next healthy member, unless someone is already out.
        /// </summary>
        IEnumerator SendNextLater()
        {
            yield return new WaitForSeconds(2f);
            if (activeMaster) yield break;
            int next = NextHealthy(activeIndex);
            if (next >= 0) SendOut(next, true);
        }

        // ============ POKEMON LEVELS ============
        // Concave in kills, scaled by the leveling speed setting, capped at 100.
        public static int LevelFor(int xp)
        {
            // Speed is floored at 0.05. At speed 1, 100 kills give 1 + floor(1.06 × 100^0.72) = 1
            // + floor(29.2) = 30; 0 kills give 1.
            float bonus = Mathf.Max(0.05f, Plugin.LevelingSpeed.Value);
            return Mathf.Clamp(1 + Mathf.FloorToInt(1.060f * Mathf.Pow(Mathf.Max(0f, xp * bonus), 0.72f)), 1, 100);
        }

        public static int KillsFor(int level)
        {
            int k = 0;
            while (LevelFor(k) < level && k < 100000) k++;
            return k;
        }

        // Extra HP and damage stacks granted for a level.
        public static int LevelStacks(int level) { return Mathf.RoundToInt((level - 1) * 0.3f); }

        // XP per kill: Pokemon kills 1, elites 2, bosses and champions 5;
        // other monsters 0.25, elites 0.5, bosses and champions 3.
        public static float XpFor(CharacterBody vb, bool pokemon)
        {
            // A null body counts as neither boss nor elite.
            bool champ = vb && (vb.isBoss || vb.isChampion);
            bool elite = vb && vb.isElite;
            if (pokemon) return champ ? 5f : (elite ? 2f : 1f);
            return champ ? 3f : (elite ? 0.5f : 0.25f);
        }

        /// <summary>
        /// Fractional XP is banked until a whole kill forms; four 0.25 kills add one kill.
        /// </summary>
        void OnActiveKill(float xpIn = 1f)
        {
            PartyMember m = Active;
            if (m == null) return;
            // At the level cap the active member gains nothing.
            float gain = m.level >= CaptureFx.LevelCap() ? 0f : xpIn;   // no XP at the level cap
            m.bankXp += gain;
            int gained = Mathf.FloorToInt(m.bankXp);
            m.bankXp -= gained;
            m.kills += gained;

            // EXP SHARE: a fraction of every kill also goes to the other healthy
            // members below the level cap.
            int shareCap = CaptureFx.LevelCap();
            foreach (var bm in members)
                if (bm != m && !bm.fainted && bm.level < shareCap)
                {
                    // Exp Share is clamped to 0..1; at 0.5 with 0.25 XP per kill, one kill point
                    // takes 8 kills.
                    bm.shareExp += Mathf.Clamp01(Plugin.ExpShare.Value) * xpIn;
                    while (bm.shareExp >= 1f)
                    {
                        bm.shareExp -= 1f;
                        bm.kills++;
                        // The level is capped at max(current level, cap), so it never goes down.
                        int bLevel = Mathf.Min(LevelFor(bm.kills), Mathf.Max(bm.level, shareCap));
                        if (bLevel > bm.level)
                        {
                            bm.level = bLevel;
                            // Each Exp Share level-up also restores half of the stored health, up
                            // to full.
                            bm.hp = Mathf.Min(1f, bm.hp + 0.5f);
                            Plugin.Say(Plugin.Trainer(trainer, bm.DisplayName + " grew to Lv. " + bm.level + "! <color=#888888>(Exp. Share)</color>"));
                        }
                    }
                }

            // Same cap rule as Exp Share for the active member.
            int newLevel = Mathf.Min(LevelFor(m.kills), Mathf.Max(m.level, shareCap));
            // Without a level-up, evolution is still checked, which catches a level that was
            // reached earlier.
            if (newLevel <= m.level) { CheckEvolve(m); return; }

            // The body on the field gets the extra stacks for its new level.
            int extra = LevelStacks(newLevel) - LevelStacks(m.level);
            // extra was taken from the old level; from 10 to 11 both give 3 stacks, so nothing is
            // added.
            m.level = newLevel;
            if (extra > 0)
            {
                activeMaster.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, extra);
                activeMaster.inventory.GiveItemPermanent(RoR2Content.Items.BoostDamage, extra);
            }

            var body = activeMaster.GetBody();
            // The partner on the field heals half its health on a level-up.
            if (body && body.healthComponent && body.healthComponent.alive)
                body.healthComponent.HealFraction(0.5f, default);
            Plugin.Say(Plugin.Trainer(trainer, m.DisplayName + " grew to Lv. " + m.level + "!"));
            // Level-up jingle, rate-limited.
            if (Time.time > nextLevelJingle && trainer.GetBody())
            {
                // The jingle plays at most every 30 s.
                nextLevelJingle = Time.time + 30f;
                MoveFxMsg.PlaySpecial("__jingle", "jingle_levelup", trainer.GetBody());
            }

            Voice.Say("ash.levelup", 0.35f, false, trainer);

            CheckEvolve(m);
        }

        // Starts an evolution once the level allows it and it wasn't cancelled at this level.
        void CheckEvolve(PartyMember m)
        {
            // Evolution needs a positive evolve level, no evolution running, and a level at or
            // above both evolveLevel and noEvolveBelow.
            var e = m.Entry;
            if (evolving || e == null || e.evolveLevel <= 0 || m.level < e.evolveLevel || m.level < m.noEvolveBelow) return;
            string next = e.PickEvolution();
            if (next == null) return;
            // Evolves the slot in activeIndex, which OnActiveKill reaches through Active.
            StartCoroutine(Evolve(activeIndex, next));
        }

        /// <summary>
        /// Plays the evolution cutscene with the partner invincible and its moves off. A cancel
        /// blocks evolving until the next level; otherwise the member is recalled, given the new
        /// dex and full health, and sent out again.
        /// </summary>
        IEnumerator Evolve(int index, string next)
        {
            evolving = true;
            var m = members[index];
            string oldName = m.DisplayName;
            var oldDex = m.dex;
            Plugin.Say("<color=#ffffff>What? " + oldName + " is evolving!</color>");
            Voice.Say("ash.evolve", 1f, true, trainer);

            // Lasts at least 1 s.
            float dur = Mathf.Max(1f, Plugin.EvolutionSeconds.Value);
            if (trainer.GetBody())
                MoveFxMsg.PlaySpecial("__jingle", "evolution", trainer.GetBody());
            var evBody = activeMaster ? activeMaster.GetBody() : null;
            if (evBody)
            {
                // Invincibility lasts half a second longer than the cutscene.
                evBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, dur + 0.5f);
                var pmv = activeMaster.GetComponent<PartnerMoves>();
                if (pmv) pmv.enabled = false;
                MoveFxMsg.PlaySpecial("__evolve", dur.ToString(CultureInfo.InvariantCulture), evBody);
            }

            cancelEvo = false;
            // Polled every 0.1 s, so a cancel stops the cutscene quickly.
            for (float t = 0f; t < dur && !cancelEvo; t += 0.1f)
                yield return new WaitForSeconds(0.1f);
            evolving = false;

            if (cancelEvo)
            {
                cancelEvo = false;
                // A cancelled evolution retries only from the next level.
                m.noEvolveBelow = m.level + 1;
                if (activeMaster) { var pmv = activeMaster.GetComponent<PartnerMoves>(); if (pmv) pmv.enabled = true; }
                if (evBody) MoveFxMsg.PlaySpecial("__evocancel", "", evBody);
                Plugin.Say("<color=#ffffff>Huh? " + oldName + " stopped evolving!</color>");
                yield break;
            }

            // Abort if the mon was swapped out or recalled during the cutscene.
            if (activeIndex != index || !activeMaster) yield break;
            // The old body is recalled so the next send-out spawns the new form.
            Recall();

            // The journey is updated only for saved members.
            if (m.saved) Journey.Record(trainer, PcSaveMsg.Op.Evolve, next, m.shiny, oldDex);
            m.dex = next;
            m.hp = 1f;
            m.noEvolveBelow = m.level + 1;
            // The evolved form is sent out without the usual announcement.
            SendOut(index, false);

            Voice.Say("oak.evolve", 0.5f, false, trainer);
            Plugin.Say("<color=#ffffff>Congratulations! Your " + oldName + " evolved into " + m.DisplayName + "!</color>");
            if (trainer.GetBody())
                MoveFxMsg.PlaySpecial("__jingle", "jingle_evolved", trainer.GetBody());
        }
    }
}
