using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PokeTrainer
{
    public static class Capture
    {
        // Timing of a capture: the ball's flight, the absorb, the drop, each shake and the result.
        public const float FlyTime = 0.45f, AbsorbTime = 0.8f, DropTime = 0.55f, ShakeTime = 1.0f, ResultTime = 1.1f;

        static readonly HashSet<CharacterBody> inProgress = new HashSet<CharacterBody>();
        // Why the last throw went the way it did.
        public static string LastNote = "";

        // Legendary / can't-be-caught ones the classic rolls refuse.
        static readonly string[] Uncatchable = { "Brother", "VoidRaidCrab", "FalseSon", "ScavLunar" };

        public static bool InProgress(CharacterBody b) => b && inProgress.Contains(b);

        // The body caught last.
        public static CharacterBody LastCaught;

        // SERVER side. throwBonus scales the catch chance for the quality of the throw.
        public static void ServerTryCapture(CharacterBody trainer, CharacterBody target,
            float throwBonus = 1f, int pick = -1)
        {
            // LastNote is set before each group of checks, so an early return leaves the reason
            // behind. A player-team target leaves "dead or has no master".
            LastNote = "refused: no trainer/target";
            if (!NetworkServer.active || !trainer || !target || !trainer.master) return;
            if (!TrainerSurvivor.IsTrainer(trainer.master)) return;
            LastNote = "refused: target dead or has no master";
            if (!target.healthComponent || !target.healthComponent.alive || !target.master) return;
            if (target.teamComponent && target.teamComponent.teamIndex == TeamIndex.Player) return;
            LastNote = "refused: already in a ball";
            // This stops a second ball from being thrown at a target that is already mid-capture.
            if (inProgress.Contains(target)) return;
            if (!HiddenLegend.MayCatch(target, trainer.master))
            {
                LastNote = "refused: another trainer's legendary";
                Plugin.Say($"<color=#aaaaaa>{target.GetDisplayName()} answered another Trainer's call. It's " +
                    "theirs to catch.</color>");
                return;
            }
            if (Pokedex.TagOf(target.master) == null)
            {
                // e.g. the diver's ghost decoys: refuse, and say what to do instead
                LastNote = "refused: not a Pokemon";
                Plugin.Say(Plugin.Oak("That's not a Pokemon! You can't catch that."));
                return;
            }

            var inv = trainer.inventory;
            // In a Safari Zone a throw uses no ball from the inventory.
            bool safari = Safari.InSafari(trainer.master) && Safari.IsSafariMon(target);
            int ball = safari ? 0 : TrainerItems.ChooseBall(inv, target, pick);
            // ChooseBall returns a negative value when no usable ball is held. A Safari throw
            // always uses ball 0.
            if (ball < 0)
            {
                LastNote = $"refused: no ball (pick {pick})";
                Plugin.Say(Plugin.Trainer(trainer.master, "<color=#aaaaaa>No ball to throw! (Master Balls " +
                    "only go when you pick them.)</color>"));
                return;
            }
            string bodyName = BodyCatalog.GetBodyName(target.bodyIndex) ?? "";
            // This is a prefix match, so variants of these bodies are refused too. It runs before
            // any ball is removed, so none is spent.
            foreach (var u in Uncatchable)
                if (bodyName.StartsWith(u))
                {
                    Plugin.Say(Plugin.Oak("This isn't the time to use that!"));
                    return;
                }

            // A ball is consumed only after every refusal has passed.
            if (!safari) inv.RemoveItemPermanent(TrainerItems.BallDef(ball), 1);
            Voice.Say("ash.throw", 0.5f, false, trainer.master);

            float hp = target.healthComponent.combinedHealthFraction;
            var entry = Pokedex.Get(Pokedex.TagOf(target.master)?.dex);
            bool boss = target.isChampion || target.isBoss ||
                        (entry != null && entry.legendary);
            // Rate factor: bosses and legendaries are hardest, elites harder than the rest.
            float rate = boss ? 0.2f : target.isElite ? 0.45f : 0.8f;
            // Chance: the classic (3*maxHP - 2*HP)/(3*maxHP), then the ball's bonus.
            float chance = (3f - 2f * hp) / 3f * rate * TrainerItems.BallBonus[ball]
                           * throwBonus * Plugin.CatchRateMultiplier.Value;
            // A boss above 15% health stays at zero whatever the multipliers.
            if (boss && hp > 0.15f) chance = 0f; // champions/bosses only once near dead
            // A weakened one is easier to hold; an asleep one much more so, a confused or
            // paralyzed one a little.
            if (Weaken.IsWeak(target)) chance *= 1.5f;
            // Sleep and confusion/paralysis don't stack with each other, but either one stacks
            // with weakness.
            if (Status.IsAsleep(target)) chance *= 2.5f;
            else if (Status.IsConfusedOrParalyzed(target)) chance *= 1.5f;
            // Ball 3 always catches, except in the Safari Zone, whose chance replaces it on the
            // next line.
            if (ball == 3) { chance = 1f; }
            // In the Safari Zone the chance follows its own rules.
            if (safari) chance = Safari.CatchChance(target);
            chance = Mathf.Clamp(chance, 0f, 1f);

            bool success = Random.value < chance;
            LastNote = $"thrown: ball {ball}, chance {chance:0.00}, {(success ? "will catch" : "will break free")}";
            // In the Safari Zone, a failed throw can scare it off.
            if (safari && !success) Safari.MaybeFlee(target, 4.5f);

            // A failed throw wobbles 0 to 2 times. That count also picks the break-free line.
            int shakes = success ? 3 : Random.Range(0, 3);
            inProgress.Add(target);
            Telemetry.Throws++;
            Plugin.Instance.StartCoroutine(Sequence(trainer, target, ball, success, shakes));
        }

        // The capture effect is the wobble + "Gotcha/Aargh!" text (CaptureFx); the
        // gameplay timing is the wait below.
        static System.Collections.IEnumerator Sequence(CharacterBody trainer, CharacterBody target,
            int ball, bool success, int shakes)
        {
            CharacterMaster trainerMaster = trainer.master;
            Vector3 ground = Plugin.GroundAt(target.footPosition);

            // Lock it in place and keep it untouchable through the ball.
            var stun = target.GetComponent<SetStateOnHurt>();
            if (stun) stun.SetStun(10f);
            target.AddBuff(RoR2Content.Buffs.HiddenInvincibility);

            new CaptureFxMsg
            {
                trainer = trainer.netId, target = target.netId, ground = ground,
                // a Safari catch shows its own ball type
                shakes = (byte)shakes,
                ballType = (byte)((Safari.InSafari(trainer.master) && Safari.IsSafariMon(target)) ? 4 : ball),
                success = success
            }.Broadcast();

            // Ball flies + the dramatic pause + wobble + the "Gotcha!"/"Aargh!" caption.
            yield return new WaitForSeconds(2.0f + shakes * ShakeTime + ResultTime);
            // The target is removed before the liveness check, so a body that died in the ball
            // doesn't stay in the set.
            inProgress.Remove(target);

            if (!target || !target.healthComponent || !target.healthComponent.alive || !target.master) yield break;
            target.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
            string name = target.GetDisplayName();

            if (success)
            {
                var mem = new PartyMember
                {
                    dex = Pokedex.TagOf(target.master)?.dex,
                    shiny = Pokedex.TagOf(target.master)?.shiny ?? false,
                    rawMaster = MasterCatalog.GetMasterPrefab(target.master.masterIndex)
                                    ? MasterCatalog.GetMasterPrefab(target.master.masterIndex).name
                                    : target.master.name,
                    // an elite keeps its elite equipment
                    elite = target.isElite && target.inventory
                                ? target.inventory.currentEquipmentIndex : EquipmentIndex.None
                };
                mem.level = CaptureFx.WildLevel(target);
                mem.kills = TrainerParty.KillsFor(mem.level);
                mem.noEvolveBelow = mem.level + 1;
                Plugin.Say(Plugin.Trainer(trainerMaster,
                    "Gotcha! " + name + " was caught!"));
                if (trainer) MoveFxMsg.PlaySpecial("__jingle", "jingle_caught", trainer);
                Voice.Say("ash.catch", 1f, false, trainerMaster);
                LastCaught = target;
                Telemetry.Catches++; Telemetry.Log("EVENT caught " + name);
                HiddenLegend.OnCaught(target, trainerMaster);
                // Remove the wild one from the field.
                target.healthComponent.Suicide(trainer ? trainer.gameObject : null);
                if (trainerMaster)
                    TrainerParty.Get(trainerMaster).AddCaught(mem, ground);
            }
            else
            {
                // On a break-free the stun is cleared at once, so it fights back right away.
                if (stun) stun.Cleanse();
                Voice.Say("ash.breakfree", 1f, false, trainerMaster);
                string[] lines = {
                    "Oh no! The monster broke free!",
                    "Aww! It appeared to be caught!",
                    "Aargh! Almost had it!"
                };
                Plugin.Say(Plugin.Trainer(trainerMaster,
                    lines[Mathf.Clamp(shakes, 0, 2)].Replace("The monster", name)));
            }
        }
    }
}
