/*
 * Plays all of the mod's audio by mixing voices into one 44.1 kHz stereo float mixer that feeds an
 * NAudio WaveOutEvent. The mixer and output are built lazily the first time Ready is read, and
 * Play and AddInput go through that check before adding inputs. Ogg files are decoded with
 * NVorbis, resampled to interleaved stereo at Rate, and cached by path under a lock because Load
 * decodes on the thread pool. Each Voice is read on the audio thread, so the fields callers change
 * after starting it are volatile.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NAudio.Dsp;
using R2API;
using RoR2;
using UnityEngine;

namespace PokeTrainer
{
    /// <summary>
    /// All PokeTrainer audio — cries, music, SFX — plays through NAudio's waveOut.
    /// </summary>
    public static class Snd
    {
        /// <summary>
        /// Every Clip and the mixer use this rate, and ToStereo44 resamples decoded audio to it, so
        /// voices match the mixer's format without conversion.
        /// </summary>
        public const int Rate = 44100;
        static WaveOutEvent output;
        static MixingSampleProvider mixer;
        /// <summary>
        /// Latches after a failed start so later Ready reads return false without retrying;
        /// Shutdown alone leaves it unset, so reading Ready after a normal Shutdown builds a new
        /// mixer and output.
        /// </summary>
        static bool failed;

        /// <summary>True while sound is available. Safe to call early.</summary>
        public static bool Ready
        {
            get
            {
                if (output != null) return true;
                if (failed) return false;
                try
                {
                    // ReadFully makes the mixer fill silence when it has no inputs, so playback
                    // keeps running between sounds instead of ending.
                    mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2))
                    {
                        ReadFully = true
                    };
                    // Bigger buffer + longer latency so music and cries don't stutter.
                    output = new WaveOutEvent { DesiredLatency = 140, NumberOfBuffers = 3 };
                    output.Init(mixer);
                    output.Play();
                    Plugin.Log.LogInfo("PokeTrainer sound: playing through Windows audio.");
                    return true;
                }
                catch (Exception e)
                {
                    failed = true;
                    Shutdown();
                    Plugin.Log.LogWarning("PokeTrainer sound could not start: " + e.Message);
                    return false;
                }
            }
        }

        public static void Shutdown()
        {
            try { output?.Stop(); output?.Dispose(); } catch { /* closing anyway */ }
            output = null;
        }

        /// <summary>The player's game volume for one category, read from Risk of Rain 2's own volume settings.</summary>
        public static float GameVolume(string which)
        {
            try
            {
                // The console variable holds a 0 to 100 percentage: "75" gives 0.75 and "150" is
                // clamped to 1. A missing console, missing variable or unparsable text all fall
                // through to full volume.
                var cvar = RoR2.Console.instance ? RoR2.Console.instance.FindConVar(which) : null;
                if (cvar != null && float.TryParse(cvar.GetString(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float v))
                    return Mathf.Clamp01(v / 100f);
            }
            catch { /* no console */ }
            return 1f;
        }

        /// <summary>
        /// Applied once when Play creates a voice, so a later volume or focus change does not alter
        /// voices already playing. Example: master at 80 with the window unfocused gives 0.8 × 0.35
        /// = 0.28.
        /// </summary>
        public static float Master => GameVolume("volume_master") * (Application.isFocused ? 1f : 0.35f);

        public class Clip
        {
            public float[] data;          // interleaved stereo, 44.1k
            /// <summary>
            /// Seconds of audio: 88200 floats are 44100 stereo frames, which is one second.
            /// </summary>
            public float Length => data.Length / 2f / Rate;
        }

        /// <summary>One fire-and-forget voice.</summary>
        public class Voice : ISampleProvider
        {
            public Clip clip;
            /// <summary>
            /// volume, pan and stop are volatile because callers set them on the game thread while
            /// Read runs on the audio thread; Read samples volume and pan once per call, so changes
            /// land at the next buffer.
            /// </summary>
            public volatile float volume = 1f;
            public volatile float pan;
            public float pitch = 1f;
            public bool loop;
            public volatile bool stop;
            /// <summary>
            /// Fractional frame index into the clip; pitch is added per output frame, so a pitch of
            /// 1.5 reads frames 0, 1.5, 3 and so on, and the clip ends a third sooner at a higher
            /// pitch.
            /// </summary>
            double pos;                  // frame position
            public bool Done { get; private set; }
            /// <summary>
            /// Matches the mixer's format, which the mixer requires of its inputs; it needs the
            /// mixer that Ready creates.
            /// </summary>
            public WaveFormat WaveFormat => mixer.WaveFormat;
            public float Position => (float)(pos / Rate);

            public int Read(float[] buffer, int offset, int count)
            {
                if (stop || clip == null) { Done = true; return 0; }
                int frames = count / 2;
                int total = clip.data.Length / 2;
                float baseGain = volume;
                // Pan trims one side only: pan 0 keeps both gains at volume, pan 0.5 gives left
                // 0.5 and right 1 (clamped from 1.5), and pan -1 silences the right channel.
                float gl = baseGain * Mathf.Clamp01(1f - pan);
                float gr = baseGain * Mathf.Clamp01(1f + pan);
                for (int i = 0; i < frames; i++)
                {
                    int p = (int)pos;
                    // Stops one frame before the end so that frame p + 1 in the interpolation
                    // below stays inside the data.
                    if (p >= total - 1)
                    {
                        // Zero-fills the rest of the buffer, marks Done and returns a short count,
                        // which tells the mixer this input has ended so it is removed.
                        if (!loop) { for (int j = i * 2; j < count; j++) buffer[offset + j] = 0; Done = true; return i * 2; }
                        // Wraps by subtracting the last index while keeping the fractional part,
                        // so the pitch step carries on smoothly across the loop point.
                        pos -= total - 1;
                        p = (int)pos;
                    }
                    float f = (float)(pos - p);
                    // Linear interpolation between frames p and p + 1 for each channel, then the
                    // per-side gain.
                    buffer[offset + i * 2] = (clip.data[p * 2] + (clip.data[p * 2 + 2] - clip.data[p * 2]) * f) * gl;
                    buffer[offset + i * 2 + 1] = (clip.data[p * 2 + 1] + (clip.data[p * 2 + 3] - clip.data[p * 2 + 1]) * f) * gr;
                    pos += pitch;
                }
                return count;
            }
        }

        // --- loading --------------------------------------------------------
        static readonly Dictionary<string, Clip> cache = new Dictionary<string, Clip>();

        /// <summary>
        /// Turns mono PCM at any rate into a stereo Clip at Rate; the result is not cached.
        /// </summary>
        public static Clip FromPcm(float[] mono, int rate) =>
            new Clip { data = ToStereo44(mono, 1, rate) };

        /// <summary>The clip for <paramref name="path"/>, decoded right away on this thread and cached; null if it can't be read.</summary>
        public static Clip LoadNow(string path)
        {
            // The cache is locked because Load runs this method on thread-pool threads.
            lock (cache) { if (cache.TryGetValue(path, out var c)) return c; }
            try
            {
                using (var vr = new NVorbis.VorbisReader(path))
                {
                    // Presizes to the reported sample count plus slack, capped so the value fits
                    // the int cast.
                    var all = new List<float>((int)Math.Min(1073741823L, vr.TotalSamples * vr.Channels + 16));
                    var buf = new float[vr.Channels * 4096];
                    int n;
                    // Reads interleaved samples in 4096-frame chunks until the reader returns 0.
                    while ((n = vr.ReadSamples(buf, 0, buf.Length)) > 0)
                        for (int i = 0; i < n; i++) all.Add(buf[i]);
                    var clip = new Clip { data = ToStereo44(all.ToArray(), vr.Channels, vr.SampleRate) };
                    lock (cache) cache[path] = clip;
                    return clip;
                }
            }
            catch (Exception e)
            {
                // A failed file is logged but not cached, so a later call tries it again.
                Plugin.Log.LogWarning("Sound load failed " + path + ": " + e.Message);
                return null;
            }
        }

        public static Task<Clip> Load(string path)
        {
            // A cached clip comes back as an already completed task, so a caller polling
            // IsCompleted finishes on its first check.
            lock (cache) if (cache.TryGetValue(path, out var c)) return Task.FromResult(c);
            // Decode off the main thread so big tracks never hitch the game.
            return Task.Run(() => LoadNow(path));
        }

        static float[] ToStereo44(float[] src, int ch, int rate)
        {
            // step is source frames per output frame. A 22050 Hz file gives a step of 0.5, so 1000
            // source frames become 2000 output frames, with every other one read halfway between
            // two source frames.
            int srcFrames = src.Length / Math.Max(1, ch);
            double step = rate / (double)Rate;
            int n = (int)(srcFrames / step);
            var o = new float[n * 2];
            for (int i = 0; i < n; i++)
            {
                double t = i * step;
                // b is clamped to the last source frame so the final output frames interpolate
                // toward it rather than reading past the end.
                int a = (int)t, b = Math.Min(srcFrames - 1, a + 1);
                float f = (float)(t - a);
                float l0 = src[a * ch], l1 = src[b * ch];
                // Mono copies left into right; channels past the second are ignored.
                float r0 = ch > 1 ? src[a * ch + 1] : l0, r1 = ch > 1 ? src[b * ch + 1] : l1;
                o[i * 2] = l0 + (l1 - l0) * f;
                o[i * 2 + 1] = r0 + (r1 - r0) * f;
            }
            return o;
        }

        // --- playback -------------------------------------------------------
        public static void AddInput(ISampleProvider p)
        { if (Ready) try { mixer.AddMixerInput(p); } catch { } }

        public static Voice Play(Clip c, float volume, float pan = 0f, float pitch = 1f, bool loop = false)
        {
            // Needs at least two stereo frames (4 floats) because Read interpolates between
            // adjacent frames. Returns null when nothing plays; otherwise the returned voice lets
            // callers set stop, volume or pan later.
            if (c == null || c.data.Length < 4 || !Ready) return null;
            var v = new Voice { clip = c, volume = volume * Master, pan = Mathf.Clamp(pan, -1f, 1f), pitch = pitch, loop = loop };
            try { mixer.AddMixerInput(v); } catch { return null; }
            return v;
        }

        public static IEnumerator PlayFile(string path, float volume, float pan = 0f, float pitch = 1f)
        {
            // Yields each frame until the decode task finishes; a failed load gives a null clip,
            // which Play ignores.
            var t = Load(path);
            while (!t.IsCompleted) yield return null;
            Play(t.Result, volume, pan, pitch);
        }

        /// <summary>Distance gain + pan for something that may not be next to the player.</summary>
        public static void At(Vector3 pos, float range, out float gain, out float pan)
        {
            var cam = Camera.main;
            if (!cam) { gain = 1; pan = 0; return; }
            var d = pos - cam.transform.position;
            // Full gain within 8 units of the camera, then a linear fall to 0 over range units.
            // For example, 28 units away with a range of 40 gives 1 − 20/40 = 0.5.
            gain = Mathf.Clamp01(1f - Mathf.Max(0f, d.magnitude - 8f) / Mathf.Max(1f, range));
            // Pan follows how far the direction points along the camera's right, scaled by 0.6 so
            // a sound directly to the side still reaches both ears.
            pan = Mathf.Clamp(Vector3.Dot(d.normalized, cam.transform.right), -1f, 1f) * 0.6f;
        }

        /// <summary>Band-limits a clip for the "through a PokeRadio" effect.</summary>
        public static Clip Radio(Clip c)
        {
            if (c == null) return null;
            // Works on a copy so the cached source clip stays unchanged; the band kept runs from
            // about 380 Hz to 3.6 kHz.
            var d = (float[])c.data.Clone();
            for (int ch = 0; ch < 2; ch++)
            {
                // Each channel gets its own filter pair because biquads keep state between
                // samples; stepping by 2 walks one channel of the interleaved data.
                var hp = BiQuadFilter.HighPassFilter(Rate, 380, 0.8f);
                var lp = BiQuadFilter.LowPassFilter(Rate, 3600, 0.8f);
                for (int i = ch; i < d.Length; i += 2)
                {
                    float x = hp.Transform(d[i]), y = lp.Transform(x);
                    d[i] = Mathf.Clamp(y * 1.6f, -0.75f, 0.75f);          // a bit of AM-style grit
                }
            }
            return new Clip { data = d };
        }
    }
}
