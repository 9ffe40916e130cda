using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using R2API.Networking;
using R2API.Networking.Interfaces;

namespace PokeTrainer
{
    // The voice pack: short .ogg clips, listed per moment in voices/voices.txt.
    public static class Voice
    {
        static string root;
        static float lastPlayed;
        static Snd.Voice current;
        static Snd.Clip chime;
        static Snd.Voice oakLine;
        // Oak's lines wait for their turn and are said whole, in the order
        // they came. The chime goes before a line only once he has been quiet
        // for a while.
        static int oakNext, oakServing;
        public static readonly string[] Events =
        {
            // Ash's, always
            "ash.runstart", "ash.sendout", "ash.recall", "ash.command", "ash.throw",
            "ash.catch", "ash.breakfree", "ash.faint", "ash.evolve", "ash.levelup", "ash.wild",
            "ash.legendary", "ash.stagestart", "ash.teleporter",
            // Oak's. Each can be recorded several times over, so that he is not
            // saying exactly what he said the last time.
            "oak.intro", "oak.balls", "oak.pick", "oak.allpicked", "oak.evolve",
            "oak.legendary", "oak.stagestart",
        };
        static readonly Dictionary<string, string[]> map = new Dictionary<string, string[]>();

        public static void Init()
        {
            // Set before the manifest check, so clip paths still resolve without a manifest.
            root = Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), "voices");
            string manifest = Path.Combine(root, "voices.txt");
            if (!File.Exists(manifest)) { Plugin.Log.LogInfo("No voices/voices.txt, voice lines off."); return; }
            foreach (string line in File.ReadAllLines(manifest))
            {
                var t = line.Trim();
                if (t.Length == 0 || t.StartsWith("#") || !t.Contains("=")) continue;
                // Split on the first '=', name lowercased; a later line for the same moment
                // replaces an earlier one, and one with no files is ignored.
                string ev = t.Substring(0, t.IndexOf('=')).Trim().ToLowerInvariant();
                string[] files = t.Substring(t.IndexOf('=') + 1).Split(',')
                    .Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
                if (files.Length > 0) map[ev] = files;
            }
            Plugin.Log.LogInfo($"Voice lines loaded for {map.Count} moments.");
        }

        static bool Busy => current != null && !current.Done;

        // Only the server says anything, and the chance is rolled once, not
        // once per client.
        public static void Say(string evt, float chance = 1f, bool priority = false,
                               CharacterMaster who = null)
        {
            if (!NetworkServer.active) return;
            // ash.* lines always go out; the rest only if the pack names them
            if (!evt.StartsWith("ash.") && !map.ContainsKey(evt)) return;
            // Chance and frequency multiply: 0.5 with frequency 0.5 plays about a quarter of the
            // time; a product of 1 or more always plays.
            if (UnityEngine.Random.value > chance * Plugin.VoiceFrequency.Value) return;
            // Priority lines skip the 1.2 second gap but still restart it.
            if (!priority && Time.unscaledTime - lastPlayed < 1.2f) return;
            lastPlayed = Time.unscaledTime;
            Send(evt, priority, who);
        }

        // The trainer a body belongs to: the trainer itself, or the trainer
        // whose active partner it is.
        public static CharacterMaster OwnerOf(CharacterBody b)
        {
            if (!b || !b.master) return null;
            if (TrainerSurvivor.IsTrainer(b.master)) return b.master;
            foreach (TrainerParty p in TrainerParty.All)
                if (p && p.activeMaster == b.master) return p.trainer;
            return null;
        }

        static void Send(string evt, bool priority, CharacterMaster who = null)
        {
            var id = who ? who.netId : NetworkInstanceId.Invalid;
            if (evt.StartsWith("ash."))
            { new VoiceMsg { speaker = "trainer", clip = evt.Substring(4), priority = priority, who = id }.Broadcast(); return; }
            if (!map.TryGetValue(evt, out string[] files)) return;
            // The speaker is the part before the first dot, so "oak.intro" reads from the oak
            // folder.
            string speaker = evt.Substring(0, evt.IndexOf('.'));
            // The clip is picked on the server, so every client hears the same take.
            new VoiceMsg { speaker = speaker, clip = files[UnityEngine.Random.Range(0, files.Length)], priority = priority, who = id }.Broadcast();
        }

        // The voice of the trainer the local player is playing, or Ash's when
        // they are not playing a trainer.
        public static string TrainerKey()
        {
            var body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            if (!body || !TrainerSurvivor.IsTrainerBody(body)) return "ash";
            return TrainerVoice.KeyFor(body);
        }

        // One of the trainer's own answering lines, said after a delay as a
        // priority line. The chance is rolled on the server.
        public static void Reply(string evt, float chance, float delay,
                                 CharacterMaster who = null)
        {
            if (!NetworkServer.active || !Plugin.Instance) return;
            Plugin.Instance.StartCoroutine(ReplyLater(evt, chance, delay, who));
        }

        static IEnumerator ReplyLater(string evt, float chance, float delay, CharacterMaster who)
        {
            yield return new WaitForSecondsRealtime(delay);
            if (UnityEngine.Random.value > chance * Plugin.VoiceFrequency.Value) yield break;
            // Checked after the wait, and the 1.2 second gap from Say does not hold replies back.
            if (!evt.StartsWith("ash.") && !map.ContainsKey(evt)) yield break;
            lastPlayed = Time.unscaledTime;
            Send(evt, true, who);
        }

        // How many of Oak's lines are waiting, and whether he is speaking now.
        public static int OakQueued => oakNext - oakServing;
        public static bool OakTalking => oakLine != null && !oakLine.Done;

        // `priority` lines start even if another clip is mid-sentence.
        // ash.* events arrive as "trainer" and are played in the voice of the
        // trainer the local player is playing.
        public static void PlayLocal(string speaker, string clip, bool priority)
        {
            if (!Plugin.Instance) return;
            if (speaker == "trainer")
            {
                // With no clip of theirs for this moment, TrainerVoice says
                // the line instead.
                TrainerLooks.Moment(clip);
                string key = TrainerKey();
                if (string.IsNullOrEmpty(key)) return;
                if (!map.TryGetValue(key + "." + clip, out string[] lines) || lines.Length == 0)
                {
                    // The text fallback keeps the same rule: skipped while busy unless priority.
                    if (!Busy || priority) TrainerVoice.SayText(key, clip);
                    return;
                }
                speaker = key;
                // Trainer clips are picked on each client, in that client's own trainer voice.
                clip = lines[UnityEngine.Random.Range(0, lines.Length)];
            }
            // Non-priority lines are dropped while another plays, not queued.
            if (!priority && Busy) return;
            Plugin.Instance.StartCoroutine(PlayRoutine(speaker, clip));
        }

        // Oak's lines, each run once through Snd.Radio and kept.
        static readonly Dictionary<string, Snd.Clip> radio = new Dictionary<string, Snd.Clip>();
        static float lastOak = -99f;

        static IEnumerator PlayRoutine(string speaker, string clip)
        {
            string path = Path.Combine(root, speaker, clip + ".ogg");
            if (!File.Exists(path)) { Plugin.Log.LogWarning("Voice clip missing: " + path); yield break; }
            var load = Snd.Load(path);
            while (!load.IsCompleted) yield return null;
            var audio = load.Result;
            if (audio == null) yield break;
            // a line takes its place in Oak's queue once it is loaded
            int ticket = speaker == "oak" ? oakNext++ : -1;
            // Every ticket taken must be served, or Oak and everyone after him wait forever; a
            // clip that is missing or fails to load leaves before taking one. Other speakers wait
            // until his queue is empty and he is quiet.
            if (ticket >= 0) while (ticket != oakServing || OakTalking) yield return null;
            else while (oakServing != oakNext || OakTalking) yield return null;

            if (current != null) current.stop = true;          // talked over
            float sfx = Snd.GameVolume("volume_sfx");
            if (speaker == "oak")
            {
                if (!radio.TryGetValue(path, out Snd.Clip r))
                    radio[path] = r = Snd.Radio(audio);
                // The chime comes only after 20 quiet seconds; lastOak starts at -99 so his first
                // line gets it.
                if (Time.unscaledTime - lastOak > 20f)
                {
                    oakLine = Snd.Play(Chime(), 0.8f * Plugin.VoiceVolume.Value * sfx, 0f, 1f, false);
                    yield return new WaitForSecondsRealtime(0.75f);
                }
                lastOak = Time.unscaledTime;
                // Clamped so the 1.15 boost never goes above full before the sfx volume is
                // applied.
                current = oakLine = Snd.Play(r, Mathf.Clamp01(Plugin.VoiceVolume.Value * 1.15f) * sfx, 0f, 1f, false);
                // Served only once his line has started, so the next ticket also waits out the
                // chime.
                oakServing++;
                yield break;
            }
            // the stadium announcer has its own volume on top
            float v = Plugin.VoiceVolume.Value * (speaker == "stadium" ? Plugin.AnnouncerVolume.Value * 1.25f : 1f);
            current = Snd.Play(audio, v * sfx, 0f, 1f, false);
        }

        static Snd.Clip Chime()
        {
            if (chime != null) return chime;
            int rate = 44100;
            int n = (int)(rate * 0.70f);
            var samples = new float[n];
            var rnd = new System.Random(3);
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / rate;
                // two notes, the second coming in at 0.3s
                float f = t < 0.3f ? 987.8f : 784f;
                float lt = t < 0.3f ? t : t - 0.3f;
                // Rises to full in 5 ms and decays as exp(-6t), restarting with the second note;
                // by 0.3 s it is down to about 0.17.
                float env = Mathf.Exp(-lt * 6f) * Mathf.Min(1f, lt * 200f);
                // The tone at 0.35 plus its octave at 0.08, and noise over the first 0.08 s fading
                // linearly from 0.12.
                samples[i] = (Mathf.Sin(2 * Mathf.PI * f * t) * env * 0.35f
                           + Mathf.Sin(2 * Mathf.PI * f * 2 * t) * env * 0.08f)
                          + (t < 0.08f ? (float)(rnd.NextDouble() * 2 - 1) * 0.12f * (1f - t / 0.08f) : 0f);
            }
            chime = Snd.FromPcm(samples, rate);
            return chime;
        }
    }

    // Sent by the server so that every client plays the line.
    public class VoiceMsg : INetMessage, ISerializableObject
    {
        public string speaker, clip;
        public bool priority;
        public NetworkInstanceId who = NetworkInstanceId.Invalid;

        public void Serialize(NetworkWriter w)
        {
            // Nulls go out as empty strings, so the reader never gets null.
            w.Write(speaker ?? ""); w.Write(clip ?? ""); w.Write(priority); w.Write(who);
        }
        public void Deserialize(NetworkReader r)
        {
            speaker = r.ReadString(); clip = r.ReadString(); priority = r.ReadBoolean();
            who = r.ReadNetworkId();
        }
        // A line meant for one player's master plays only for that player.
        bool ForMe()
        {
            if (who == NetworkInstanceId.Invalid) return true;
            var mine = LocalUserManager.GetFirstLocalUser()?.cachedMaster;
            return mine && mine.netId == who;
        }

        public void OnReceived()
        { if (!NetworkServer.active && ForMe()) Voice.PlayLocal(speaker, clip, priority); }

        public void Broadcast()
        {
            if (ForMe()) Voice.PlayLocal(speaker, clip, priority);
            // In single player the local play above is the only one.
            if (!RoR2Application.isInSinglePlayer) this.Send(R2API.Networking.NetworkDestination.Clients);
        }
    }
}
