/*
 * Turns audio samples into streams that a consumer pulls from, sorts sound names into fixed
 * categories, and starts the mod. PcmPlayback plays one prepared clip, which Convert can first
 * resample. AudioRelayBuffer instead takes audio in chunks through Push, resamples it as it
 * arrives into a ring, and hands it out through ReadFrame or Fill. Both classes guard their state
 * with a private lock, so calls from different threads see consistent values. Plugin's Awake binds
 * the menu key, applies the assembly's Harmony patches and creates a persistent object carrying
 * SoundboardUI, whose Tick and KeepTransmitting the voice-chat postfix calls each frame.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Text.RegularExpressions;
using UnityEngine;

namespace EnemySoundboard
{
    /// <summary>
    /// Plays one sample array from start to end; Active means a clip is loaded, and Finished means
    /// Fill has used it all up.
    /// </summary>
    public sealed class PcmPlayback
    {
        private readonly object gate = new object();
        private float[] data;
        private int offset;
        private bool finished;

        public bool Active { get { lock (gate) return data != null; } }
        public bool Finished { get { lock (gate) return finished; } }

        public void Begin(float[] samples)
        {
            // Keeps the caller's array rather than a copy, so changing that array afterwards
            // changes what Fill plays.
            lock (gate) { data = samples; offset = 0; finished = false; }
        }

        public void Stop()
        {
            lock (gate) { data = null; offset = 0; finished = false; }
        }

        public void Fill(float[] buffer)
        {
            lock (gate)
            {
                // With no clip loaded the buffer is left as it was, not cleared.
                if (data == null) return;
                // Once the clip runs out, the rest of the buffer is padded with zeros, so a
                // 1024-slot buffer with 300 samples left gets 300 samples and 724 zeros.
                for (int i = 0; i < buffer.Length; i++) buffer[i] = offset < data.Length ? data[offset++] : 0f;
                // Finished stays true while the spent clip is still loaded; only Begin or Stop
                // resets it.
                finished = offset >= data.Length;
            }
        }

        public void Fill(short[] buffer)
        {
            lock (gate)
            {
                if (data == null) return;
                // Clamps to [-1, 1] before scaling, so 1.0 becomes 32767 and -1.0 becomes -32767,
                // and the cast truncates toward zero.
                for (int i = 0; i < buffer.Length; i++)
                    buffer[i] = offset < data.Length ? (short)(Math.Max(-1f, Math.Min(1f, data[offset++])) * 32767f) : (short)0;
                finished = offset >= data.Length;
            }
        }

        /// <summary>
        /// Resamples by linear interpolation, mixes all input channels down to one averaged value,
        /// applies gain, clamps it, and copies it to every output channel.
        /// </summary>
        public static float[] Convert(float[] input, int inputRate, int inputChannels, int outputRate, int outputChannels, float gain)
        {
            // Input shorter than one full frame is rejected, and samples past the last full frame
            // are dropped by the division below.
            if (inputRate <= 0 || inputChannels <= 0 || outputRate <= 0 || outputChannels <= 0 || input.Length < inputChannels)
                throw new ArgumentException("Invalid PCM format");
            int inputFrames = input.Length / inputChannels;
            // Rounds up, so 1000 frames converted from 22050 Hz to 48000 Hz give ceil(2176.87) =
            // 2177 frames.
            int outputFrames = (int)Math.Ceiling(inputFrames * (double)outputRate / inputRate);
            // checked makes a huge output size throw OverflowException instead of wrapping to a
            // wrong length.
            float[] output = new float[checked(outputFrames * outputChannels)];
            for (int frame = 0; frame < outputFrames; frame++)
            {
                // In the 22050 to 48000 case, output frame 1 maps to source 0.459, so left is 0,
                // right is 1 and frac is 0.459.
                double source = frame * (double)inputRate / outputRate;
                int left = Math.Min((int)source, inputFrames - 1);
                // Clamping makes the last output frames reuse the final input frame instead of
                // reading past the end.
                int right = Math.Min(left + 1, inputFrames - 1);
                float frac = (float)(source - left), value = 0f;
                for (int c = 0; c < inputChannels; c++) value += input[left * inputChannels + c] * (1f - frac) + input[right * inputChannels + c] * frac;
                value = Math.Max(-1f, Math.Min(1f, value / inputChannels * gain));
                for (int c = 0; c < outputChannels; c++) output[frame * outputChannels + c] = value;
            }
            return output;
        }
    }

    /// <summary>
    /// The ring holds 48000 * 2 * 4 = 384000 samples, which is four seconds of 48 kHz stereo.
    /// </summary>
    public sealed class AudioRelayBuffer
    {
        private readonly object gate = new object();
        private readonly float[] ring = new float[48000 * 2 * 4];
        private int read, write, count, rate, channels;
        /// <summary>
        /// Fractional read position in input frames, carried between Push calls so that resampling
        /// continues smoothly across chunk boundaries.
        /// </summary>
        private double phase;
        private float gain;
        private bool active;
        private long received;
        private float peak;

        public bool Active { get { lock (gate) return active; } }
        public float Peak { get { lock (gate) return peak; } }
        public long Received { get { lock (gate) return received; } }
        public int Buffered { get { lock (gate) return count; } }

        public void Begin(int outputRate, int outputChannels, float volume)
        {
            // Only mono or stereo output is accepted, and the check runs before the lock, so a
            // rejected call leaves the state unchanged.
            if (outputRate <= 0 || outputChannels < 1 || outputChannels > 2) throw new ArgumentException("Unsupported voice format");
            lock (gate) { rate = outputRate; channels = outputChannels; gain = volume; read = write = count = 0; phase = 0d; received = 0; peak = 0; active = true; }
        }

        /// <summary>
        /// Peak, Received and phase keep their values here and are reset only by Begin.
        /// </summary>
        public void Stop() { lock (gate) { active = false; read = write = count = 0; } }

        public void Push(float[] data, int inputChannels, int inputRate)
        {
            lock (gate)
            {
                // Pushes made while the buffer is inactive are discarded without notice.
                if (!active || inputChannels < 1 || inputRate < 1) return;
                int inputFrames = data.Length / inputChannels;
                // Input frames advanced per output frame: 24000 Hz in and 48000 Hz out gives 0.5,
                // which yields two output frames per input frame.
                double step = inputRate / (double)rate;
                while (phase < inputFrames)
                {
                    // right is clamped to this chunk, so the last frame is not interpolated with
                    // the next chunk's first frame.
                    int left = (int)phase, right = Math.Min(left + 1, inputFrames - 1);
                    float frac = (float)(phase - left), single = 0f;
                    for (int c = 0; c < inputChannels; c++) single += data[left * inputChannels + c] * (1f - frac) + data[right * inputChannels + c] * frac;
                    single = single / inputChannels * gain;
                    // Bad samples become silence so they cannot spread into Peak or the ring.
                    if (float.IsNaN(single) || float.IsInfinity(single)) single = 0f;
                    single = Math.Max(-1f, Math.Min(1f, single));
                    peak = Math.Max(peak, Math.Abs(single));
                    // When the ring is full, the oldest output frame (channels samples) is dropped
                    // to make room, so the ring keeps the newest audio.
                    if (count + channels > ring.Length) { read = (read + channels) % ring.Length; count -= channels; }
                    // Received counts samples, not frames, including samples that are later
                    // overwritten.
                    for (int c = 0; c < channels; c++) { ring[write] = single; write = (write + 1) % ring.Length; count++; received++; }
                    phase += step;
                }
                // Rebases phase onto the next chunk: with 3 frames and step 0.8, phases 0, 0.8,
                // 1.6 and 2.4 are used, the loop stops at 3.2, and 0.2 carries over.
                phase -= inputFrames;
            }
        }

        /// <summary>
        /// Unlike Fill, this hands out data only when a whole array's worth of samples is buffered,
        /// so it never pads with silence.
        /// </summary>
        public bool ReadFrame(float[] frame)
        {
            lock (gate)
            {
                if (!active || count < frame.Length) return false;
                // Fill takes the same lock again; C# Monitor locks are reentrant, so this does not
                // deadlock.
                Fill(frame);
                return true;
            }
        }

        public void Fill(float[] buffer)
        {
            lock (gate)
            {
                if (!active) return;
                for (int i = 0; i < buffer.Length; i++)
                {
                    // On underrun the rest of the buffer is filled with zeros.
                    buffer[i] = count > 0 ? ring[read] : 0f;
                    if (count > 0) { read = (read + 1) % ring.Length; count--; }
                }
            }
        }

        public void Fill(short[] buffer)
        {
            lock (gate)
            {
                if (!active) return;
                for (int i = 0; i < buffer.Length; i++)
                {
                    // No clamp is needed because Push already limited every stored sample to [-1,
                    // 1].
                    buffer[i] = count > 0 ? (short)(ring[read] * 32767f) : (short)0;
                    if (count > 0) { read = (read + 1) % ring.Length; count--; }
                }
            }
        }
    }

    public static class SoundCatalogRules
    {
        public static string Category(string action, string clipName)
        {
            // The action is tried first, then the clip name, then the fixed fallback label.
            return Match(action) ?? Match(clipName) ?? "Inne";
        }

        private static string Match(string value)
        {
            // Splits camelCase and lowercases, so "EnemyDeathScream" becomes "enemy death scream";
            // the rules below match anywhere in the text, and the first match wins, so this gets
            // the death category, not the scream one.
            string text = Regex.Replace(value ?? "", "([a-z])([A-Z])", "$1 $2").ToLowerInvariant();
            if (Regex.IsMatch(text, "death|dead|die|dying")) return "Smierc";
            if (Regex.IsMatch(text, "hurt|damage|pain|stun")) return "Bol / obrazenia";
            if (Regex.IsMatch(text, "attack|bite|slash|punch|kick|hit|shoot|grab|throw|tongue")) return "Atak";
            if (Regex.IsMatch(text, "alert|aggro|notice|detect|scream|roar|chase")) return "Alarm / krzyk";
            // \b limits run to a whole word, so "running" does not match this alternative.
            if (Regex.IsMatch(text, "footstep|step|walk|jump|land|crawl|move|\\brun\\b")) return "Ruch";
            if (Regex.IsMatch(text, "idle|voice|vocal|breath|growl|chatter|laugh|snore|talk")) return "Odglosy";
            return null;
        }

        /// <summary>
        /// Any NaN or infinite sample rejects the clip outright; otherwise at least one sample
        /// above 0.000001 in magnitude is needed, so an empty array returns false.
        /// </summary>
        public static bool HasAudibleSamples(float[] samples)
        {
            bool audible = false;
            foreach (float value in samples)
            {
                if (float.IsNaN(value) || float.IsInfinity(value)) return false;
                if (Math.Abs(value) > 0.000001f) audible = true;
            }
            return audible;
        }
    }

    [BepInPlugin("local.repo.enemysoundboard", "Enemy Soundboard Host", "1.4.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static Plugin Instance;
        internal static ConfigEntry<KeyCode> MenuKey;
        private Harmony harmony;
        private GameObject ui;

        private void Awake()
        {
            Instance = this;
            // The description lists the in-menu keys; only the toggle key itself is configurable.
            MenuKey = Config.Bind("Controls", "MenuKey", KeyCode.Keypad8, "Open/close the sound menu. Arrows: select; Enter: play; Backspace: stop; F5: refresh.");
            harmony = new Harmony("local.repo.enemysoundboard");
            // PatchAll applies every [HarmonyPatch] class in this assembly, including the
            // voice-chat postfix below.
            harmony.PatchAll();
            ui = new GameObject("EnemySoundboardUI");
            // Survives scene loads, so the UI persists between levels.
            UnityEngine.Object.DontDestroyOnLoad(ui);
            ui.AddComponent<SoundboardUI>();
            Logger.LogInfo("Enemy Soundboard ready. NumPad8 menu; host voice proximity transport.");
        }

        internal static void Log(string message) { Instance.Logger.LogInfo(message); }

        private void OnDestroy()
        {
            if (ui) UnityEngine.Object.Destroy(ui);
            // UnpatchSelf removes only the patches registered under this Harmony id.
            harmony?.UnpatchSelf();
            Instance = null;
        }
    }

    /// <summary>
    /// The voice chat's own Update turns transmit on every frame. Running after it, Tick and then
    /// KeepTransmitting hold transmit off until the clip's voice is live.
    /// </summary>
    [HarmonyPatch(typeof(PlayerVoiceChat), "Update")]
    internal static class PlayerVoiceChatPatch
    {
        /// <summary>
        /// Harmony recognizes the method by its Postfix name and passes the patched voice-chat
        /// component as __instance.
        /// </summary>
        private static void Postfix(PlayerVoiceChat __instance)
        {
            var ui = SoundboardUI.Instance;
            // Unity's bool conversion also treats a destroyed UI object as missing.
            if (!ui) return;
            ui.Tick();
            ui.KeepTransmitting(__instance);
        }
    }
}
