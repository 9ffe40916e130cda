using BepInEx;
using NAudio.Wave;
using R2API.Networking.Interfaces;
using RoR2;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace PokeTrainer
{
    // Pokemon music driven off the scene name. Teleporter events switch to a battle track,
    // and in a run the Poke Radio plays. RoR2's own music stays on outside a run and in the lobby.
    public static class Music
    {
        private static string root;
        private static GameObject holder;
        private static Track cur, old;          // crossfade between tracks
        private static string areaTrack;        // what to come back to on victory
        private static string playing;          // track file behind cur; null = nothing mine is on
        private static float duckUntil;         // jingles duck the music until then
        private static bool battle, vanilla;    // vanilla: RoR2's own music plays

        // scene name -> file in voices/music
        private static readonly Dictionary<string, string> SceneTrack = new Dictionary<string, string>
        {
            { "lobby", "oaklab" }, { "logbook", "oaklab" }, { "crystalworld", "oaklab" },
            { "golemplains", "pallet" }, { "golemplains2", "pallet" }, { "blackbeach", "pallet" },
            { "blackbeach2", "pallet" }, { "snowyforest", "route1" }, { "lakes", "route1" },
            { "village", "pallet" }, { "goolake", "route3" }, { "foggyswamp", "viridianforest" },
            { "ancientloft", "pewter" }, { "lakesnight", "route11" }, { "villagenight", "lavender" },
            { "frozenwall", "surf" }, { "wispgraveyard", "pokemontower" }, { "sulfurpools", "cinnabar" },
            { "habitat", "celadon" }, { "ironalluvium", "silph" }, { "ironalluvium2", "silph" },
            { "dampcavesimple", "mtmoon" }, { "shipgraveyard", "surf" }, { "rootjungle", "viridianforest" },
            { "habitatfall", "celadon" }, { "repurposedcrater", "rockethideout" }, { "conduitcanyon", "rockethideout" },
            { "skymeadow", "indigo" }, { "helminthroost", "mansion" }, { "moon", "battle_champion" },
            { "moon2", "battle_champion" }, { "bazaar", "pokecenter" }, { "goldshores", "gamecorner" },
            { "arena", "rockethideout" }, { "voidstage", "mansion" }, { "voidraid", "battle_mewtwo" },
            { "mysteryspace", "mansion" }, { "limbo", "mansion" }, { "artifactworld", "silph" },
            { "artifactworld01", "silph" }, { "artifactworld02", "silph" }, { "artifactworld03", "silph" },
            { "computationalexchange", "silph" }, { "meridian", "indigo" }, { "solutionalhaunt", "pokemontower" },
            { "solusweb", "silph" },
        };
        // Fallback for unlisted scenes: the Nth stage of a run gets the Nth route/location.
        private static readonly string[] ByStage = { "pallet", "viridianforest", "cerulean", "mtmoon", "indigo" };
        // Poke Radio: the tracks the station shuffles through.
        private static readonly string[] Station =
        {
            "pallet", "route1", "viridianforest", "pewter", "mtmoon", "route3", "cerulean", "route24",
            "vermilion", "ssanne", "route11", "lavender", "pokemontower", "celadon", "gamecorner",
            "bicycle", "rockethideout", "silph", "surf", "cinnabar", "mansion", "gym", "indigo",
            "pokecenter", "oak", "title",
        };
        private static readonly Dictionary<string, string> SongName = new Dictionary<string, string>
        {
            { "pallet", "Pallet Town" }, { "route1", "Route 1" }, { "viridianforest", "Viridian Forest" },
            { "pewter", "Pewter City" }, { "mtmoon", "Mt. Moon" }, { "route3", "Route 3" },
            { "cerulean", "Cerulean City" }, { "route24", "Route 24" }, { "vermilion", "Vermilion City" },
            { "ssanne", "S.S. Anne" }, { "route11", "Route 11" }, { "lavender", "Lavender Town" },
            { "pokemontower", "Pokemon Tower" }, { "celadon", "Celadon City" }, { "gamecorner", "Rocket Game Corner" },
            { "bicycle", "Bicycle" }, { "rockethideout", "Team Rocket Hideout" }, { "silph", "Silph Co." },
            { "surf", "Surf" }, { "cinnabar", "Cinnabar Island" }, { "mansion", "Pokemon Mansion" },
            { "gym", "Pokemon Gym" }, { "indigo", "Indigo Plateau" }, { "pokecenter", "Pokemon Center" },
            { "oak", "Professor Oak" }, { "title", "Title Theme" }, { "oaklab", "Oak's Lab" },
            { "battle_champion", "Final Battle!" }, { "battle_mewtwo", "Battle! (Mewtwo)" },
        };
        private static Coroutine radio;
        private static int radioSeq;
        private static Snd.Voice evoJingle;   // the evolution jingle, so it can be cut short

        public static void Init()
        {
            root = Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), "voices", "music");
            if (!Directory.Exists(root)) { Plugin.Log.LogInfo("No voices/music folder: RoR2 music stays."); return; }
            holder = new GameObject("PokeTrainerMusic");
            Object.DontDestroyOnLoad(holder);
            holder.AddComponent<MusicTicker>();
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged += (_, s) => OnScene(s.name);
            TeleporterInteraction.onTeleporterBeginChargingGlobal += _ => Battle(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "moon2" ? "battle_champion" : "battle_gym");
            TeleporterInteraction.onTeleporterChargedGlobal += _ => Victory("win_gym");
        }

        private static bool On => holder && Plugin.PokemonMusic.Value;

        // Picks the music for a new scene: RoR2's own outside a run, the radio in a run,
        // and the scene's battle track where it has one.
        private static void OnScene(string scene)
        {
            if (!On) return;
            battle = false;
            vanilla = !Run.instance || scene == "title" || scene == "splash" || scene == "intro"
                   || scene == "lobby" || scene == "logbook" || scene == "crystalworld";
            // Any older fading track is cut at once, and cur is left to fade out. The "__ror2"
            // marker keeps the ticker from calling OnScene again, and it never equals a track
            // name, so the next Play always starts.
            if (vanilla) { if (old != null) old.stop = true; old = cur; cur = null; playing = "__ror2"; areaTrack = null; return; }
            if (!SceneTrack.TryGetValue(scene, out var t))
                t = Run.instance ? ByStage[Run.instance.stageClearCount % ByStage.Length] : "title";
            // In a run, anything but a battle track is left to the Poke Radio
            if (Run.instance && !t.StartsWith("battle_")) { if (old != null) old.stop = true; old = cur; cur = null; playing = "__radio"; return; }
            areaTrack = t;
            Play(t);
        }

        public static void Battle(string track) { if (!On) return; battle = true; Play(track); }
        /// <summary>
        /// A victory without a battle before it is ignored, so a charged teleporter after a Safari
        /// exit plays nothing.
        /// </summary>
        public static void Victory(string track) { if (!On || !battle) return; battle = false; Plugin.Instance.StartCoroutine(VictoryThen(track)); }
        private static IEnumerator VictoryThen(string track)
        {
            // The fanfare does not loop. After a fixed 18 s the area track comes back, but only if
            // no new battle started in the meantime.
            Play(track, false);
            yield return new WaitForSeconds(18f);
            if (!battle && areaTrack != null) Play(areaTrack);
        }

        public static void SafariStart() { if (On) Plugin.Instance.StartCoroutine(SafariStartRoutine()); }
        private static IEnumerator SafariStartRoutine()
        {
            // RadioPlay only records areaTrack while battle is set, so radio broadcasts during the
            // fanfare never interrupt it.
            battle = true;   // keeps the radio off
            Jingle("jingle_dingdong");
            yield return new WaitForSecondsRealtime(2.4f);   // let it finish
            Jingle("jingle_item");
            // Without the file, Jingle plays nothing, so only a short pause is kept.
            yield return new WaitForSecondsRealtime(File.Exists(Path.Combine(root, "jingle_item.ogg")) ? 2.1f : 0.2f);
            if (!battle) yield break;   // the player got out during the fanfare
            Play(File.Exists(Path.Combine(root, "safari.ogg")) ? "safari" : "evolution");
        }
        public static void SafariWarn() { if (On) Jingle("jingle_dingdong"); }
        public static void SafariEnd()
        {
            if (!On) return;
            Jingle("jingle_dingdong");
            battle = false;
            if (areaTrack != null) Play(areaTrack);
        }

        // ---------------------------------------------------------------------------
        // Poke Radio: the host shuffles the stations and broadcasts each track in turn to
        // everyone; every new stage restarts it.
        public static void InitRadio() { Stage.onServerStageBegin += _ => { if (radio != null && Plugin.Instance) Plugin.Instance.StopCoroutine(radio); radio = Plugin.Instance ? Plugin.Instance.StartCoroutine(RadioRoutine()) : null; }; }

        private static float LengthOf(string name)
        {
            // A missing or unreadable file gives 0, which the caller treats as an unknown length.
            try { using (var r = new NVorbis.VorbisReader(Path.Combine(root, name + ".ogg"))) return (float)r.TotalTime.TotalSeconds; }
            catch { return 0; }
        }
        // Host only; runs on the plugin's own object so it outlives scene changes.
        private static IEnumerator RadioRoutine()
        {
            if (!NetworkServer.active || root == null) yield break;
            yield return new WaitForSeconds(1f);   // let Safari/battle handling win race against this
            // A scene with a battle track starts with it (and stops there); anything else
            // starts on a random station.
            var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            // A stage mapped to a battle track opens with that track. Any other stage starts on a
            // random station.
            var start = SceneTrack.TryGetValue(scene, out var sc) && sc.StartsWith("battle_") ? sc : Station[Random.Range(0, Station.Length)];
            var queue = new List<string>();
            foreach (var s in Station) if (s != start && File.Exists(Path.Combine(root, s + ".ogg"))) queue.Add(s);
            // This is a Fisher-Yates shuffle. Random.Range(int, int) excludes its maximum, so j
            // falls in [0, i].
            for (var i = queue.Count - 1; i > 0; i--) { var j = Random.Range(0, i + 1); (queue[i], queue[j]) = (queue[j], queue[i]); }
            var special = start.StartsWith("battle_");
            // A battle start is queued without a file check. Play later ignores it if the file is
            // absent.
            if (special || File.Exists(Path.Combine(root, start + ".ogg"))) queue.Insert(0, start);
            if (queue.Count == 0) yield break;   // no station on disk
            // After the last entry, i % Count wraps, so the same shuffled order repeats until the
            // run ends.
            for (var i = 0; Run.instance; i++)
            {
                var t = queue[i % queue.Count];
                new RadioMsg { track = t, seq = ++radioSeq }.Broadcast();
                // A battle track is broadcast once and loops locally, so the station stops here.
                if (special) yield break;
                var len = LengthOf(t);
                if (len <= 5f) len = 150f;   // unknown length: let it ride out a while
                // This waits in 1 s steps so that the run ending stops it. The next track is sent
                // 2 s early so the two crossfade. For example, a 120 s song hands over at 118 s.
                for (float w = 0; w < len - 2f && Run.instance; w++) yield return new WaitForSeconds(1f);
                while (Run.instance && (Safari.Active || (TeleporterInteraction.instance && TeleporterInteraction.instance.isCharging))) yield return new WaitForSeconds(1f);
            }
        }
        public static void RadioPlay(string track)   // host plays locally, clients get the message
        {
            if (!On || vanilla) return;
            // This is set even during a battle, so that a victory or Safari end returns to the
            // latest station track.
            areaTrack = track;   // so a battle can hand back to the station
            if (battle) return;
            Play(track, false);   // the station handles its own next-song timing
            Hud.Toast("<color=#9fd0ff>♪ Poke Radio</color>  " + (SongName.TryGetValue(track, out var n) ? n : track), 5f);
        }

        // Cuts the evolution jingle short and lifts the ducking.
        public static void StopJingle() { if (evoJingle != null) evoJingle.stop = true; evoJingle = null; duckUntil = 0f; }
        public static void Jingle(string name)
        {
            if (!On) return;
            Plugin.Instance.StartCoroutine(JingleRoutine(name));
        }
        private static IEnumerator JingleRoutine(string name)
        {
            var file = Path.Combine(root, name + ".ogg");
            if (!File.Exists(file)) yield break;
            var task = Snd.Load(file);
            while (!task.IsCompleted) yield return null;
            if (task.Result == null) yield break;
            // The evolution jingle follows the cutscene length; any other is capped at 9s.
            // The music is ducked while it plays, and a jingle longer than its cap fades out.
            var evo = name == "evolution";
            // For example, EvolutionSeconds 4 gives a 6.5 s cap. The 3 s floor covers zero or
            // negative settings.
            var cap = evo ? Mathf.Max(3f, Plugin.EvolutionSeconds.Value + 2.5f) : 9f;
            var dur = Mathf.Min(task.Result.Length, cap);
            // Target() scales the music to 12% until then.
            duckUntil = Time.unscaledTime + dur;
            var vol = Plugin.MusicVolume.Value * Snd.GameVolume("volume_msx");
            var v = Snd.Play(task.Result, vol, loop: false);
            if (evo) evoJingle = v;
            // A jingle that fits its cap plays out on its own, with no fade.
            if (v == null || task.Result.Length <= dur) yield break;
            yield return new WaitForSecondsRealtime(dur - 0.8f);
            // This is a linear fade over the last 0.8 s, measured in unscaled time so pausing does
            // not stall it.
            for (float f = 0; f < 0.8f && v != null && !v.Done; f += Time.unscaledDeltaTime) { v.volume = vol * (1f - f / 0.8f); yield return null; }
            if (v != null) v.stop = true;
        }

        private static void Play(string name, bool loop = true)
        {
            // A track that has finished (Done) is opened again, even under the same name.
            if (playing == name && cur != null && !cur.Done) return;   // same song already rolling
            var file = Path.Combine(root, name + ".ogg");
            // With no file, the current music keeps playing and playing is left unchanged.
            if (!File.Exists(file)) return;
            playing = name;
            var t = Snd.Ready ? Track.Open(file, loop) : null;
            if (t == null) return;
            // At most two tracks mix at once. A third request cuts the oldest one without a fade.
            if (old != null) old.stop = true;
            old = cur;
            cur = t;
            Snd.AddInput(t);
        }

        private static float Target()
        {
            // For example, volume 0.8, ducked and paused, gives 0.8 × 0.12 × 0.5 = 0.048.
            return Plugin.MusicVolume.Value
                 * (Time.unscaledTime < duckUntil ? 0.12f : 1f)
                 * (PauseManager.isPaused ? 0.5f : 1f);
        }

        // NAudio source: resampled to 44100 Hz stereo float, seeking back to the start
        // when a looping track ends.
        private class Track : ISampleProvider
        {
            private NVorbis.VorbisReader r;
            private int ch;
            /// <summary>
            /// This is source frames per output frame. A 48000 Hz file into a 44100 Hz output gives
            /// about 1.088.
            /// </summary>
            private double step;
            private bool loop;
            private float[] tmp;
            // decoded frames as [lastL,lastR,frame*2...]: the carried frame from the previous
            // chunk keeps the interpolation seamless across chunks.
            private float[] buf = System.Array.Empty<float>();
            private int frames;
            private double pos;
            private float lastL, lastR;
            public volatile float volume;
            public volatile bool stop;
            public bool Done;
            public WaveFormat WaveFormat => WaveFormat.CreateIeeeFloatWaveFormat(Snd.Rate, 2);

            public static Track Open(string file, bool loop)
            {
                // On failure the error is logged and null is returned, so Play leaves the current
                // music alone.
                try { var rr = new NVorbis.VorbisReader(file); return new Track { r = rr, ch = rr.Channels, step = rr.SampleRate / (double)Snd.Rate, loop = loop, tmp = new float[rr.Channels * 4096] }; }
                catch (System.Exception e) { Plugin.Log.LogWarning("Music " + file + ": " + e.Message); return null; }
            }

            private bool Refill()
            {
                var n = r.ReadSamples(tmp, 0, tmp.Length);
                // Reaching the end of the stream is the signal to loop: seek to the start and read
                // again.
                if (n <= 0 && loop) { r.SeekTo(0); n = r.ReadSamples(tmp, 0, tmp.Length); }
                if (n <= 0) return false;
                var fr = n / ch;
                // The buffer only grows, and it is reused across chunks.
                if (buf.Length < (fr + 1) * 2) buf = new float[(fr + 1) * 2];
                buf[0] = lastL; buf[1] = lastR;
                for (var i = 0; i < fr; i++)
                {
                    buf[(i + 1) * 2] = tmp[i * ch];
                    // Mono is copied to both sides. Any channels past the second are dropped.
                    buf[(i + 1) * 2 + 1] = ch > 1 ? tmp[i * ch + 1] : tmp[i * ch];
                }
                lastL = buf[fr * 2]; lastR = buf[fr * 2 + 1];
                // The frame count includes the carried frame at index 0.
                frames = fr + 1;
                return true;
            }

            public int Read(float[] buffer, int offset, int count)
            {
                // A stop request closes the reader on the audio thread, and returning 0 ends this
                // input.
                if (stop || Done) { Done = true; Dispose(); return 0; }
                var fr = count / 2;
                var v = volume;
                for (var i = 0; i < fr; i++)
                {
                    // Interpolation needs frame n + 1. When pos reaches the last frame, that frame
                    // becomes index 0 of the next chunk, so pos moves back by frames - 1. For
                    // example, with frames 4097, pos 4096.3 becomes 0.3.
                    while ((int)pos + 1 >= frames)
                    {
                        pos -= Mathf.Max(0, frames - 1);
                        // At the end of a non-looping track, the rest of the request is filled
                        // with silence and the full count is returned.
                        if (!Refill()) { for (var j = i * 2; j < count; j++) buffer[offset + j] = 0; Done = true; Dispose(); return count; }
                    }
                    var n = (int)pos;
                    var fre = (float)(pos - n);
                    // This is linear interpolation between frames n and n + 1.
                    buffer[offset + i * 2] = (buf[n * 2] + (buf[n * 2 + 2] - buf[n * 2]) * fre) * v;
                    buffer[offset + i * 2 + 1] = (buf[n * 2 + 1] + (buf[n * 2 + 3] - buf[n * 2 + 1]) * fre) * v;
                    pos += step;
                }
                return count;
            }
            private void Dispose()
            {
                try { r?.Dispose(); } catch { }
                r = null;
            }
        }

        // ---------------------------------------------------------------------------
        // Every frame: mutes RoR2's music bus once a second unless RoR2's own music should play,
        // fades the current track in and the old one out, and in the lobby plays Oak's Lab
        // while the trainer is the local player's pick.
        private class MusicTicker : MonoBehaviour
        {
            private float nextMute, nextPickCheck;
            private void Update()
            {
                if (!Plugin.PokemonMusic.Value) return;
                if (Time.unscaledTime > nextMute)
                {
                    nextMute = Time.unscaledTime + 1f;
                    // RoR2's music bus is set through Wwise only once a second. When vanilla is
                    // on, it is restored to the game's own music level scaled to 0–100.
                    AkSoundEngine.SetRTPCValue("Volume_MSX", Music.vanilla ? 100f * Snd.GameVolume("volume_msx") : 0f);
                }
                var target = Music.Target() * Snd.GameVolume("volume_msx") * Snd.Master;
                // Volume moves at 0.9 per second, so a fade from 0 to 1 takes about 1.1 s.
                if (Music.cur != null) Music.cur.volume = Mathf.MoveTowards(Music.cur.volume, target, Time.unscaledDeltaTime * 0.9f);
                if (Music.old != null)
                {
                    Music.old.volume = Mathf.MoveTowards(Music.old.volume, 0f, Time.unscaledDeltaTime * 0.9f);
                    // A fully faded old track is stopped and released, which frees the slot for
                    // the next crossfade.
                    if (Music.old.volume <= 0f) { Music.old.stop = true; Music.old = null; }
                }
                // playing stays null until OnScene or Play sets it. This picks up the current
                // scene once the music setting is turned on.
                if (Music.playing == null) Music.OnScene(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
                if (!Run.instance && UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "lobby"
                    && Time.unscaledTime > nextPickCheck)
                {
                    nextPickCheck = Time.unscaledTime + 0.25f;
                    var local = NetworkUser.readOnlyLocalPlayersList.Count > 0 ? NetworkUser.readOnlyLocalPlayersList[0] : null;
                    var onTrainer = local && TrainerSurvivor.Survivor
                                    && local.GetSurvivorPreference() == TrainerSurvivor.Survivor;
                    // This only acts when the pick changes, not every check. Play would skip
                    // "oaklab" while it is still playing anyway.
                    if (onTrainer && Music.vanilla) { Music.vanilla = false; Music.areaTrack = "oaklab"; Music.Play("oaklab"); }
                    else if (!onTrainer && !Music.vanilla)
                    {
                        Music.vanilla = true;
                        if (Music.old != null) Music.old.stop = true;
                        Music.old = Music.cur; Music.cur = null; Music.playing = "__ror2"; Music.areaTrack = null;
                    }
                }
            }
        }
    }

    // host -> clients: the next Poke Radio track
    public class RadioMsg : R2API.Networking.Interfaces.INetMessage
    {
        public string track;
        public int seq;
        public void Serialize(UnityEngine.Networking.NetworkWriter w) { w.Write(track ?? ""); w.Write(seq); }
        public void Deserialize(UnityEngine.Networking.NetworkReader r) { track = r.ReadString(); seq = r.ReadInt32(); }
        /// <summary>
        /// The host already played the track in Broadcast.
        /// </summary>
        public void OnReceived() { if (!NetworkServer.active) Music.RadioPlay(track); }
        /// <summary>
        /// In single player there are no clients to send to.
        /// </summary>
        public void Broadcast() { Music.RadioPlay(track); if (!RoR2.RoR2Application.isInSinglePlayer) this.Send(R2API.Networking.NetworkDestination.Clients); }
    }
}
