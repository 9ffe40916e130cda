/*
 * Runs a one-time starter handout on the first stage of each run, on the server side of the game.
 * OnTrainerBodyStart is the entry point: it shields the new trainer, then either hands out a
 * random starter or, for the first trainer body only, pauses the combat directors and runs
 * Deliver, which waits for the trainer to leave the pod and spawns a row of networked starter
 * balls. TryPick, PickFromPc and the PC timeout each give a starter. Once every trainer has one,
 * the leftover balls are destroyed, the intro and tip lines are queued and the directors are
 * switched back on. The static lists and flags are shared by all of these coroutines, and
 * ResetForRun clears them between runs.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;

namespace PokeTrainer
{
    public static class OakDelivery
    {
        /// <summary>
        /// Starter ball objects still standing in the world. TryPick removes the one it consumes,
        /// and the all-picked paths destroy whatever is left.
        /// </summary>
        static readonly List<GameObject> balls = new List<GameObject>();
        /// <summary>
        /// Holds only directors that were enabled when paused, so ResumeDirectors never turns on
        /// one that was already off.
        /// </summary>
        static readonly List<CombatDirector> paused = new List<CombatDirector>();
        /// <summary>
        /// Makes sure only the first trainer body of a run triggers the package. Later trainers
        /// rely on the balls already spawned.
        /// </summary>
        static bool delivered;
        /// <summary>
        /// Hash of the run whose intro already played. ResetForRun does not clear it, because it is
        /// keyed to the run itself, so two callers of AshIntroLater in one run still play it once.
        /// </summary>
        static int introRun = -1;

        public static void ResetForRun()
        {
            delivered = false;
            balls.Clear();
            paused.Clear();
        }

        static IEnumerable<CharacterMaster> Trainers()
        {
            // Evaluated lazily, so each All() sees the trainers connected right now. With no
            // trainers at all, All() is true and counts as everyone picked.
            return PlayerCharacterMasterController.instances
                .Where(p => p && TrainerSurvivor.IsTrainer(p.master))
                .Select(p => p.master);
        }

        public static void OnTrainerBodyStart(CharacterBody body)
        {
            // A stageClearCount of zero means the first stage, so later stages and respawns never
            // get a handout.
            if (!Run.instance || Run.instance.stageClearCount != 0) return;   // only at the true start of a run
            var party = TrainerParty.Get(body.master);
            if (party.hasStarter) return;

            // Started before either branch, so the trainer is shielded while waiting for a random
            // or picked starter alike.
            Plugin.Instance.StartCoroutine(ProtectUntilPicked(body, party));

            if (Plugin.SkipOakDelivery.Value)
            {
                Plugin.Instance.StartCoroutine(GiveRandomLater(party));
                return;
            }

            if (delivered) return;
            delivered = true;
            // Directors are paused before the coroutine starts, so no monsters spawn during the
            // banter and the picking.
            PauseDirectors();
            Plugin.Instance.StartCoroutine(Deliver(body));
        }

        // Keep a fresh trainer safe while Oak is still talking / letting them pick; lifted once they get a Pokemon
        static IEnumerator ProtectUntilPicked(CharacterBody body, TrainerParty party)
        {
            var buff = RoR2Content.Buffs.HiddenInvincibility;
            // The shield lasts at most 100 s. Inside the loop the server re-adds the buff every
            // 0.2 s in case something strips it.
            float end = Time.time + 100f;
            while (body && party && !party.hasStarter && Time.time < end)
            {
                if (NetworkServer.active && !body.HasBuff(buff)) body.AddBuff(buff);
                yield return new WaitForSeconds(0.2f);
            }
            if (body && NetworkServer.active && body.HasBuff(buff)) body.RemoveBuff(buff);
        }

        static IEnumerator GiveRandomLater(TrainerParty party)
        {
            yield return new WaitForSeconds(1.5f);
            // The integer Range excludes its upper bound, so the index stays within 0 to Length-1.
            party.AddStarter(Pokedex.Starters[UnityEngine.Random.Range(0, Pokedex.Starters.Length)]);
        }

        static IEnumerator Deliver(CharacterBody firstTrainer)
        {
            yield return new WaitForSeconds(1.5f);

            if (Trainers().All(m => TrainerParty.Get(m).hasStarter))   // someone left and came back: welcome home
            {
                Plugin.Say(Plugin.Oak("Welcome back! I see you've brought an old friend along. Off you go!"));
                Voice.Say("oak.allpicked", 1f, true);
                CheckAllPicked();
                yield break;
            }

            Plugin.Say(Plugin.Oak("There you are! I couldn't let you head out there empty-handed. I've sent something down for you."));
            Voice.Say("oak.intro", 1f, true);

            yield return new WaitForSeconds(2.5f);   // Oak chats a couple beats while the package drops
            // If the first trainer is gone, nothing else will resume the directors, so it is done
            // here before quitting.
            if (!firstTrainer) { ResumeDirectors(); yield break; }
            if (Trainers().All(m => TrainerParty.Get(m).hasStarter)) { CheckAllPicked(); yield break; }   // someone picked mid-banter: just welcome them back, don't spawn Poke Balls

            // The UES Safe Travels drops the package at the pod right after the player lands - find that pod
            Vector3 podPos = firstTrainer.footPosition;
            Vector3 podFwd = firstTrainer.transform.forward;
            bool sawPod = false;
            // Polls every 0.25 s for up to 20 s while the trainer still sits in the pod,
            // remembering its last position and facing. The loop ends as soon as they step out.
            for (float t0 = 0f; t0 < 20f && firstTrainer && firstTrainer.currentVehicle; t0 += 0.25f)
            {
                podPos = firstTrainer.currentVehicle.transform.position;
                podFwd = firstTrainer.currentVehicle.transform.forward;
                sawPod = true;
                yield return new WaitForSeconds(0.25f);
            }
            if (!firstTrainer) { ResumeDirectors(); yield break; }
            if (sawPod) yield return new WaitForSeconds(0.3f);   // beat for the pod doors to open

            // At least one ball per starter, or more if there are more unpicked trainers. With 3
            // starters and 4 such trainers, 4 balls spawn and the fourth reuses prefab 0 through i
            // % Length.
            int count = Mathf.Max(Pokedex.Starters.Length, Trainers().Count(t => !TrainerParty.Get(t).hasStarter));
            // currentVehicle is still set here only if the 20 s polling ran out with the trainer
            // inside the pod.
            Vector3 fwd = firstTrainer.currentVehicle ? podFwd
                        : (firstTrainer.characterDirection ? firstTrainer.characterDirection.forward : firstTrainer.transform.forward);
            // The direction is flattened to the horizontal. If it was nearly vertical, it falls
            // back to world forward before normalizing.
            fwd.y = 0; if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward; fwd.Normalize();

            Vector3 basePos = firstTrainer.currentVehicle ? podPos : firstTrainer.footPosition;
            // Sits 6 units ahead. With the pod at the origin facing +z, the center (0,0,6) is
            // under 7 units away, so it is pushed out to (0,0,7).
            Vector3 center = basePos + fwd * 6f;
            if (sawPod)   // only if the pod was actually seen: keep line spawns clear of the parked pod
            {
                Vector3 fromPod = center - podPos; fromPod.y = 0;
                if (fromPod.magnitude < 7f)
                    center = podPos + (fromPod.sqrMagnitude > 0.01f ? fromPod.normalized : fwd) * 7f;
            }
            center.y = firstTrainer.footPosition.y;                    // floor height only, never clipped into the terrain
            var right = Vector3.Cross(Vector3.up, fwd);
            var facing = Quaternion.LookRotation(-fwd);                // visually on standby near the pod
            for (int i = 0; i < count; i++)
            {
                // Centers the row on the center point with 1.8 spacing. A count of 3 gives -1.8, 0
                // and 1.8, and a count of 4 gives -2.7, -0.9, 0.9 and 2.7.
                float offset = (i - (count - 1) / 2f) * 1.8f;
                var pos = Plugin.GroundAt(center + right * offset);    // rolls down slopes to the actual floor
                var go = Object.Instantiate(Interactables.StarterBallPrefabs[i % Interactables.StarterBallPrefabs.Length], pos, facing);
                // Spawned on the network so every client sees and can use the balls. They are
                // tracked in the balls list for later cleanup.
                NetworkServer.Spawn(go);
                balls.Add(go);
                yield return new WaitForSeconds(0.1f);
            }

            Plugin.Say("<color=#aaaaaa>*A package beams down from the UES Safe Travels. Poke Balls sit on a little lab stand.*</color>");
            Voice.Say("oak.balls", 1f, true);
            yield return new WaitForSeconds(0.6f);
            Plugin.Say(Plugin.Oak("Inside are three Pokemon. Only one each, mind you! Choose quickly, before your friends do!"));
            foreach (var key in Pokedex.Starters) Plugin.Say("<color=#aaaaaa>  " + Pokedex.Describe(Pokedex.Get(key)) + "</color>");

            // After 90 s the directors resume even if someone never picked. If CheckAllPicked
            // already resumed them, the list is empty and this does nothing.
            yield return new WaitForSeconds(90f);
            ResumeDirectors();
        }

        public static void TryPick(StarterBall ball, CharacterBody body)
        {
            var master = body.master;
            // Non-trainers and trainers who already have a starter are refused and the ball stays.
            if (!TrainerSurvivor.IsTrainer(master)) { Plugin.Say(Plugin.Oak("Those are for Trainers! You look like you can handle yourself.")); return; }
            var party = TrainerParty.Get(master);
            if (party.hasStarter) { Plugin.Say(Plugin.Oak("Now, now. One each! Leave some for your friends.")); return; }

            // The modulo maps extra balls, spawned beyond the number of starters, back onto a
            // valid starter.
            var dexName = Pokedex.Starters[ball.starter % Pokedex.Starters.Length];
            // The ball is taken off the list before it is destroyed, so later cleanup loops don't
            // touch it.
            balls.Remove(ball.gameObject);
            NetworkServer.Destroy(ball.gameObject);

            party.AddStarter(dexName);
            // Reads the first party member as the starter just added.
            var nick = party.members[0].DisplayName;
            string[] reactions = {
                "So you want " + nick + "? An excellent choice!",
                nick + "! A fine partner. Raise it well!",
                "Ah, " + nick + ". I had a feeling you'd pick that one."
            };
            Plugin.Say(Plugin.Oak(reactions[UnityEngine.Random.Range(0, reactions.Length)]));
            Voice.Say("oak.pick", 1f, true, master);

            // Same cleanup as CheckAllPicked, plus Oak's send-off line.
            if (Trainers().All(m => TrainerParty.Get(m).hasStarter))
            {
                // Clean up any leftover Poke Balls
                foreach (var b in balls) if (b) NetworkServer.Destroy(b);
                balls.Clear();

                Plugin.Say(Plugin.Oak("Now off you go! And do try to fill out that party!"));
                Voice.Say("oak.allpicked", 1f, true);
                Plugin.Instance.StartCoroutine(AshIntroLater());
                Plugin.Instance.StartCoroutine(SafetyTip());
                ResumeDirectors();
            }
        }

        // Someone came back after leaving earlier: if they don't pick from the PC soon, they get a random starter
        static IEnumerator PcPickTimeout(CharacterMaster m)
        {
            // Waits 4 s and then 116 s more, so an unpicked trainer gets a random starter 120 s
            // after this starts, and the all-picked check runs again.
            yield return new WaitForSeconds(4f);
            if (m) Plugin.Say(Plugin.Oak("Welcome back! I see you've brought your PC along. Choose your partner for this journey!"));
            yield return new WaitForSeconds(116f);
            if (m && !TrainerParty.Get(m).hasStarter)
            {
                TrainerParty.Get(m).AddStarter(Pokedex.Starters[UnityEngine.Random.Range(0, Pokedex.Starters.Length)]);
                CheckAllPicked();
            }
        }

        // Returning trainers pick a starter right from their PC screen
        public static void PickFromPc(CharacterBody body, string dex, bool shiny, bool fromPc)
        {
            var party = TrainerParty.Get(body.master);
            // Calls after a starter is already set are ignored.
            if (party.hasStarter) return;
            Plugin.Instance.StartCoroutine(ProtectUntilPicked(body, party));
            party.AddStarterFromPc(dex, shiny, fromPc);
            Plugin.Say(Plugin.Oak(dex + "! You two have been through a lot together. Off you go!"));
            Voice.Say("oak.pick", 1f, true, body.master);
            CheckAllPicked();
        }

        // The run only really begins once every trainer has their partner: Oak's Poke Balls go away,
        // the introduction plays and the directors wake up again
        static void CheckAllPicked()
        {
            // Returns unless every connected trainer has a starter, so the last one to pick
            // triggers the cleanup.
            if (!Trainers().All(m => TrainerParty.Get(m).hasStarter)) return;
            foreach (var b in balls) if (b) NetworkServer.Destroy(b);
            balls.Clear();
            Plugin.Instance.StartCoroutine(AshIntroLater());
            Plugin.Instance.StartCoroutine(SafetyTip());
            ResumeDirectors();
        }

        static IEnumerator SafetyTip()
        {
            yield return new WaitForSeconds(20f);
            Plugin.Say(Plugin.Oak("One more thing! Only Pokemon you store in a Bill's PC are safe for good. Black out with them in your party and they're gone. Make it all the way and your whole party comes home."));
        }

        // Each run's little introduction is a two-liner: the stadium's call, then a beat later Ash's line
        static IEnumerator AshIntroLater()
        {
            // Uses the run object's hash as its identity, and 0 when there is no run, to tell
            // whether the intro already played.
            int id = Run.instance ? Run.instance.GetHashCode() : 0;
            if (introRun == id) yield break;
            introRun = id;
            yield return new WaitForSeconds(1.0f);   // Oak's closing line first, then the introduction
            Voice.Say("stadium.runstart", 1f, true);
            yield return new WaitForSeconds(2.6f);
            // Pikachu gets its own line
            bool hasPikachu = TrainerParty.All.Any(p => p && p.members.Count > 0 && p.members[0].dex == "Pikachu");
            Voice.Say(hasPikachu ? "ash.runstart_pikachu" : "ash.runstart", 1f, true);
        }

        static void PauseDirectors()
        {
            // Only directors that are currently enabled are disabled and remembered.
            foreach (var d in Object.FindObjectsOfType<CombatDirector>())
                if (d.enabled) { d.enabled = false; paused.Add(d); }
        }

        static void ResumeDirectors()
        {
            // Directors destroyed in the meantime, such as after a stage change, are skipped.
            // Clearing the list makes a second call harmless.
            foreach (var d in paused) if (d) d.enabled = true;
            paused.Clear();
        }
    }
}
