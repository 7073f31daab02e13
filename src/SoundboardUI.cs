/*
 * Builds a catalog of enemy sound clips by reflecting over enemy prefabs, shows it as an in-game
 * IMGUI panel grouped by enemy and category, and plays a chosen clip into Photon voice chat for
 * the living host. Tick runs once per frame: it advances any active transmission, rescans when
 * more EnemySetup assets appear, and handles keys. Play saves the Recorder's settings and swaps in
 * a factory input. The local AudioSource plays the clip, OnAudioFilterRead pushes that output into
 * the shared playback buffer, and SoundInput pulls frames from it for the voice encoder.
 * TickTransmission waits for the recorder to adopt that input before starting playback, and Stop
 * restores every saved recorder setting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using HarmonyLib;
using Photon.Pun;
using Photon.Voice;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using UnityEngine;

namespace EnemySoundboard;

/// <summary>
/// Lives on a GameObject that also carries the preview AudioSource added in Awake, so
/// OnAudioFilterRead sees that source's output.
/// </summary>
public sealed class SoundboardUI : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only when it still points at this component.
    /// </summary>
    internal static SoundboardUI Instance;
    private static readonly Color Accent = new Color(1f, .77f, .19f);
    /// <summary>
    /// Reflection handles for private fields. VoiceField and InputField let TickTransmission see
    /// whether the recorder has built a voice from SoundInput. RecorderField finds the recorder the
    /// voice chat currently uses, and DeadField is read by HostAlive.
    /// </summary>
    private static readonly FieldInfo VoiceField = AccessTools.Field(typeof(Recorder), "voice");
    private static readonly FieldInfo InputField = AccessTools.Field(typeof(Recorder), "inputSource");
    private static readonly FieldInfo RecorderField = AccessTools.Field(typeof(PlayerVoiceChat), "recorder");
    private static readonly FieldInfo DeadField = AccessTools.Field(typeof(PlayerAvatar), "deadSet");

    /// <summary>
    /// Label is unique per enemy through its "  #n" suffix. Volume is clamped to 0.05–1 in Add.
    /// </summary>
    private sealed class Entry { public string Label, Enemy, Category; public AudioClip Clip; public float Volume; }

    /// <summary>
    /// entries is the whole catalog sorted by label. enemies holds its distinct enemy names, kinds
    /// the categories of the current enemy, and filtered the entries for the current enemy and
    /// category.
    /// </summary>
    private readonly List<Entry> entries = new List<Entry>();
    private readonly List<string> enemies = new List<string>();
    private readonly List<Entry> filtered = new List<Entry>();
    private readonly List<string> kinds = new List<string>();
    /// <summary>
    /// Filled during one scan and merged into entries only when the scan ends.
    /// </summary>
    private readonly List<Entry> candidates = new List<Entry>();
    /// <summary>
    /// Keyed by clip instance ID and kept across scans, so each clip's sample data is checked at
    /// most once.
    /// </summary>
    private readonly Dictionary<int, bool> availability = new Dictionary<int, bool>();
    /// <summary>
    /// Volatile because OnAudioFilterRead reads it on the audio thread.
    /// </summary>
    private volatile float localGain = 1f;
    private readonly AudioRelayBuffer playback = new AudioRelayBuffer();
    /// <summary>
    /// Makes Tick do its work at most once per frame, however many times it is called.
    /// </summary>
    private int lastFrame = -1;
    private string status = "Wejdz do rozgrywki jako gospodarz.";
    private int tab;
    private int kind;
    private Vector2 tabScroll;
    private bool catalogStarted;
    private float nextCatalogCheck;
    private int setupCount;
    private Entry playing;
    private int dspRate;
    private float playStarted;
    private bool audioDiagnosticDone;
    private volatile bool audioDiagnosticRunning;
    private Coroutine scanRoutine;
    private bool scanning;
    private int skipped;
    private GUIStyle titleStyle, labelStyle, smallStyle, tabStyle, activeTabStyle, rowStyle, activeRowStyle;
    private Texture2D panelTexture, normalTexture, activeTexture, hoverTexture;
    private LocalVoice voice;
    private Recorder recorder;
    private WebRtcAudioDsp dsp;
    /// <summary>
    /// Recorder settings captured in Play and written back by Stop.
    /// </summary>
    private Func<IAudioDesc> savedFactory;
    private Recorder.InputSourceType savedSource;
    private bool savedTransmit, savedDetection, savedRecording, savedDsp, open;
    /// <summary>
    /// FramesSent at the moment the voice became ready, so the frames sent for this clip can be
    /// counted.
    /// </summary>
    private int selected, initialFrames;
    private float deadline, drainUntil;
    private SoundInput input;
    private AudioSource preview;

    /// <summary>
    /// Trace: "EnemyHeadPrefab(Clone)" loses "(Clone)", "Enemy" and "Prefab" and becomes "Head";
    /// "hurtSound" becomes "hurt Sound" through the case split. The removals match anywhere in the
    /// string, not only at the ends.
    /// </summary>
    private static string NiceName(string value)
    {
        value = value.Replace("(Clone)", "").Replace("Enemy", "").Replace("Prefab", "");
        value = Regex.Replace(value, "([a-z])([A-Z])", "$1 $2");
        return Regex.Replace(value.Replace('_', ' ').Replace('-', ' '), @"\s+", " ").Trim();
    }

    private void SelectTab(int index)
    {
        // With no enemies this clamps to 0. The kinds and filtered lists are then left empty.
        tab = Mathf.Clamp(index, 0, Math.Max(0, enemies.Count - 1));
        kinds.Clear();
        if (enemies.Count > 0)
            kinds.AddRange(entries.Where(e => e.Enemy == enemies[tab]).Select(e => e.Category).Distinct()
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
        // Switching enemy always returns to the first category and first sound.
        SelectKind(0);
        // Scrolls the tab grid to one row above the selected tab's row. For tab 7, row 2 gives 64
        // - 32 = 32. Tabs in the first row give a negative value, which is raised to 0.
        tabScroll.y = Math.Max(0, tab / 3 * 32 - 32);
    }

    private void SelectKind(int index)
    {
        // Any category change resets the selection to the top of the list.
        kind = Mathf.Clamp(index, 0, Math.Max(0, kinds.Count - 1)); selected = 0; filtered.Clear();
        if (enemies.Count > 0 && kinds.Count > 0)
            filtered.AddRange(entries.Where(e => e.Enemy == enemies[tab] && e.Category == kinds[kind]));
    }

    private void RebuildTabs()
    {
        // Keeps the current enemy and category names so the selection survives a rebuild. If a
        // name is gone, IndexOf gives -1 and Math.Max falls back to the first item.
        string enemy = enemies.Count > 0 ? enemies[tab] : null, wanted = kinds.Count > 0 ? kinds[kind] : null;
        enemies.Clear();
        enemies.AddRange(entries.Select(e => e.Enemy).Distinct().OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
        SelectTab(Math.Max(0, enemies.IndexOf(enemy))); SelectKind(Math.Max(0, kinds.IndexOf(wanted)));
    }

    private bool HostAlive()
    {
        // True offline or as master client, and only while the local avatar is not marked dead.
        return PlayerAvatar.instance && (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient) &&
               !(bool)DeadField.GetValue(PlayerAvatar.instance);
    }

    private void Awake()
    {
        Instance = this;
        preview = gameObject.AddComponent<AudioSource>();
        preview.playOnAwake = false;
        // A spatialBlend of 0 makes the preview fully 2D, so the host hears it at full level
        // wherever the listener stands.
        preview.spatialBlend = 0;
        dspRate = AudioSettings.outputSampleRate;
        // The first catalog check waits two seconds after Awake.
        nextCatalogCheck = Time.realtimeSinceStartup + 2f;
    }

    /// <summary>
    /// Runs on the audio thread for the preview source's output.
    /// </summary>
    private void OnAudioFilterRead(float[] data, int channels)
    {
        // Push runs before the clearing or gain below touches data. The local level is then
        // changed by localGain, or muted while the diagnostic runs.
        playback.Push(data, channels, dspRate);
        if (audioDiagnosticRunning)
        {
            Array.Clear(data, 0, data.Length);
        }
        else
        {
            for (var i = 0; i < data.Length; i++) data[i] *= localGain;
        }
    }

    private void Update()
    {
        Tick();
    }

    internal void Tick()
    {
        if (lastFrame == Time.frameCount) return;
        lastFrame = Time.frameCount;
        // A held recorder means a Play is in progress, so the transmission advances before input
        // is handled.
        if (recorder) TickTransmission();
        if (!scanning && Time.realtimeSinceStartup >= nextCatalogCheck)
        {
            // Checks every ten seconds. It rebuilds on the first check, or when more EnemySetup
            // assets are loaded than the last count.
            nextCatalogCheck = Time.realtimeSinceStartup + 10f;
            var count = Resources.FindObjectsOfTypeAll<EnemySetup>().Length;
            if (!catalogStarted || count > setupCount) { setupCount = count; Refresh(); }
        }
        if (Input.GetKeyDown(Plugin.MenuKey.Value)) open = !open;
        if (!open) return;
        if (Input.GetKeyDown(KeyCode.Escape)) { open = false; return; }
        if (Input.GetKeyDown(KeyCode.F5)) Refresh();
        // Shift+Tab adds kinds.Count - 1, which steps back one modulo the count. With 3 kinds at
        // index 0 this gives (0 + 2) % 3 = 2.
        if (Input.GetKeyDown(KeyCode.Tab)) SelectKind(kinds.Count == 0 ? 0 : (kind + (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? kinds.Count - 1 : 1)) % kinds.Count);
        if (Input.GetKeyDown(KeyCode.LeftArrow)) SelectTab(tab - 1);
        if (Input.GetKeyDown(KeyCode.RightArrow)) SelectTab(tab + 1);
        if (Input.GetKeyDown(KeyCode.UpArrow)) selected = Math.Max(0, selected - 1);
        // On an empty list this sets selected to -1, and the Enter check below then ignores it.
        if (Input.GetKeyDown(KeyCode.DownArrow)) selected = Math.Min(filtered.Count - 1, selected + 1);
        if (Input.GetKeyDown(KeyCode.PageUp)) selected = Math.Max(0, selected - 12);
        if (Input.GetKeyDown(KeyCode.PageDown)) selected = Math.Min(filtered.Count - 1, selected + 12);
        if (Input.GetKeyDown(KeyCode.Backspace)) Stop();
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            if (selected >= 0 && selected < filtered.Count) Play(filtered[selected]);
    }

    private void Refresh()
    {
        // Only one scan coroutine runs at a time. F5 during a scan does nothing.
        if (scanning) return;
        catalogStarted = true; scanning = true;
        scanRoutine = StartCoroutine(BuildCatalog());
    }

    private IEnumerator BuildCatalog()
    {
        // Lets the scan start on the next frame instead of inside the calling Update or OnGUI.
        yield return null;
        var timer = Stopwatch.StartNew();
        var seen = new HashSet<string>();
        // Pre-seeds the per-enemy dedup set with what the catalog already holds, so a rescan only
        // adds new enemy–clip pairs.
        foreach (var item in entries) if (item.Clip) seen.Add(item.Enemy + ":" + item.Clip.GetInstanceID());
        candidates.Clear(); skipped = 0;
        var setups = Resources.FindObjectsOfTypeAll<EnemySetup>();
        setupCount = setups.Length;
        for (var index = 0; index < setups.Length; index++)
        {
            var setup = setups[index];
            if (!setup || setup.spawnObjects == null) continue;
            status = "Przygotowanie katalogu: " + (index + 1) + " / " + setups.Length;
            foreach (var spawnObject in setup.spawnObjects)
            {
                if (spawnObject == null) continue;
                try { var prefab = spawnObject.Prefab; if (prefab) Scan(prefab.GetComponentsInChildren<MonoBehaviour>(true), NiceName(prefab.name), seen); }
                catch (Exception error) { Plugin.Log("Prefab skipped: " + error.Message); }
                // Yields after every spawn object to spread reflection and sample checks across
                // frames.
                yield return null;
            }
        }
        // Falls back to loaded EnemyParent objects only when no EnemySetup assets exist at all.
        if (setups.Length == 0)
        {
            var parents = Resources.FindObjectsOfTypeAll<EnemyParent>();
            for (var index = 0; index < parents.Length; index++)
            {
                var parent = parents[index];
                if (parent)
                    Scan(parent.GetComponentsInChildren<MonoBehaviour>(true), NiceName(parent.gameObject.name), seen);
                yield return null;
            }
        }
        foreach (var entry in candidates) if (entry.Clip) entries.Add(entry);
        // Drops entries whose clips have been destroyed since they were cataloged.
        entries.RemoveAll(e => !e.Clip);
        entries.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Label, b.Label));
        RebuildTabs();
        scanning = false; scanRoutine = null; nextCatalogCheck = Time.realtimeSinceStartup + 10f;
        status = entries.Count + " dzwiekow / " + enemies.Count + " przeciwnikow";
        Plugin.Log("Catalog ready in " + timer.ElapsedMilliseconds + " ms: " + status +
                   "; skipped invalid: " + skipped + ". Native Unity audio decoding enabled.");
        // Runs once per session, and only when the game was started with that command-line flag.
        if (!audioDiagnosticDone &&
            Environment.GetCommandLineArgs().Contains("--enemy-soundboard-audio-test"))
        {
            audioDiagnosticDone = true;
            StartCoroutine(AudioDiagnostic());
        }
    }

    /// <summary>
    /// Plays up to three clips that Add could not sample-check, because they are not
    /// DecompressOnLoad. Each plays through the preview while OnAudioFilterRead mutes the local
    /// output, and the log records how many samples reached the buffer and their peak.
    /// </summary>
    private IEnumerator AudioDiagnostic()
    {
        audioDiagnosticRunning = true;
        var clips = entries.Where(e => e.Clip && e.Clip.loadType != AudioClipLoadType.DecompressOnLoad)
            .Take(3).ToList();
        foreach (var entry in clips)
        {
            dspRate = AudioSettings.outputSampleRate;
            playback.Begin(48000, 1, 1f);
            preview.clip = entry.Clip;
            preview.volume = 1f;
            preview.Play();
            // Waits for the clip length plus 0.2 s, capped at 2 s.
            yield return new WaitForSecondsRealtime(Mathf.Min(2f, entry.Clip.length + .2f));
            Plugin.Log("Native decode probe: " + entry.Enemy + " / " + entry.Clip.name + " / " + entry.Clip.loadType +
                " samples=" + playback.Received + " peak=" + playback.Peak);
            preview.Stop();
            playback.Stop();
            yield return null;
        }
        audioDiagnosticRunning = false;
    }

    private void HideUnavailable(Entry entry)
    {
        // Removes every entry that uses this clip under any enemy, along with any whose clip was
        // destroyed.
        entries.RemoveAll(e => !e.Clip || e.Clip == entry.Clip);
        RebuildTabs();
        status = "Niedostepny dzwiek zostal ukryty. F5 odswieza liste.";
    }

    /// <summary>
    /// Only components whose type name starts with "Enemy" are read. Each field holding a Sound,
    /// AudioClip, or an array of either adds its clips, and a Sound's own volume is passed on.
    /// ScriptableObject fields whose type name starts with "Enemy" are searched one level deep for
    /// AudioClip[] fields. The field name becomes the action that names the label and category.
    /// </summary>
    private void Scan(IEnumerable<MonoBehaviour> components, string enemy, HashSet<string> seen)
    {
        if (string.IsNullOrWhiteSpace(enemy)) return;
        foreach (var behaviour in components)
        {
            if (!behaviour || !behaviour.GetType().Name.StartsWith("Enemy")) continue;
            foreach (var field in behaviour.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (field.FieldType == typeof(Sound)) { var sound = field.GetValue(behaviour) as Sound; if (sound?.Sounds != null) foreach (var clip in sound.Sounds) Add(clip, enemy, field.Name, sound.Volume, seen); }
                else if (field.FieldType == typeof(AudioClip)) Add(field.GetValue(behaviour) as AudioClip, enemy, field.Name, 1f, seen);
                else if (field.FieldType == typeof(AudioClip[])) { var clips = field.GetValue(behaviour) as AudioClip[]; if (clips != null) foreach (var clip in clips) Add(clip, enemy, field.Name, 1f, seen); }
                else if (field.FieldType == typeof(Sound[])) { var sounds = field.GetValue(behaviour) as Sound[]; if (sounds != null) foreach (var sound in sounds) if (sound?.Sounds != null) foreach (var clip in sound.Sounds) Add(clip, enemy, field.Name, sound.Volume, seen); }
                else if (typeof(ScriptableObject).IsAssignableFrom(field.FieldType) && field.FieldType.Name.StartsWith("Enemy"))
                {
                    var asset = field.GetValue(behaviour);
                    // Skips to the next field of the behaviour.
                    if (asset == null) continue;
                    foreach (var inner in asset.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        if (inner.FieldType == typeof(AudioClip[]) && inner.GetValue(asset) is AudioClip[] clips) foreach (var clip in clips) Add(clip, enemy, field.Name, 1f, seen);
                }
            }
        }
    }

    private void Add(AudioClip clip, string enemy, string action, float volume, HashSet<string> seen)
    {
        // Rejects empty, broken or failed clips and those longer than 60 s, counting each in
        // skipped.
        if (!clip || clip.length <= 0 || clip.length > 60 || clip.samples <= 0 || clip.channels <= 0 ||
            clip.frequency <= 0 || clip.loadState == AudioDataLoadState.Failed)
        {
            skipped++;
            return;
        }
        // The same clip may appear under several enemies, but only once per enemy.
        if (!seen.Add(enemy + ":" + clip.GetInstanceID())) return;
        var validates = availability.ContainsKey(clip.GetInstanceID()) ? availability[clip.GetInstanceID()] : true;
        if (!availability.ContainsKey(clip.GetInstanceID()))
        {
            // Only clips already decompressed in memory, with at most 1,000,000 samples across
            // channels, are read and tested. Others are assumed audible. For example, 10 s at
            // 44100 Hz stereo is 882,000 samples and gets tested, while 12 s is 1,058,400 and does
            // not.
            if (clip.loadType == AudioClipLoadType.DecompressOnLoad && clip.loadState == AudioDataLoadState.Loaded &&
                (long)clip.samples * clip.channels <= 1000000)
            {
                var data = new float[clip.samples * clip.channels];
                if (clip.GetData(data, 0)) validates = SoundCatalogRules.HasAudibleSamples(data);
            }
            availability[clip.GetInstanceID()] = validates;
        }
        if (!validates) { skipped++; return; }
        // "hurtSound" becomes "hurt Sound", then "hurt" once "Sound" is stripped and trimmed.
        var label = NiceName(action).Replace("sound", "").Replace("Sound", "").Trim();
        if (label.Length == 0) label = "Dzwiek";
        // The number follows the highest one this enemy already has with the same label, in earlier
        // scans' entries or this scan's candidates. The double-space "  #" keeps "Attack" from
        // matching "Attack Big", giving "Attack  #1", "Attack  #2".
        var number = entries.Concat(candidates).Where(e => e.Enemy == enemy && e.Label.StartsWith(label + "  #"))
            .Select(e => int.TryParse(e.Label.Substring(label.Length + 3), out var n) ? n : 0).DefaultIfEmpty().Max() + 1;
        candidates.Add(new Entry { Clip = clip, Enemy = enemy, Category = SoundCatalogRules.Category(action, clip.name), Label = label + "  #" + number,
            Volume = Mathf.Clamp(volume, .05f, 1f) });
    }

    private void Play(Entry entry)
    {
        // Stops first so any earlier transmission's settings are restored before the recorder's
        // settings are saved again. Otherwise the soundboard's own factory would be saved as the
        // original.
        Stop();
        if (!HostAlive()) { status = "Dostepne dla zywego gospodarza w rozgrywce."; return; }
        // Reads the game's voice-mute flag by reflection on every Play.
        if (DataDirector.instance && (bool)AccessTools.Field(typeof(DataDirector), "toggleMute").GetValue(DataDirector.instance)) { status = "Wlacz czat glosowy w grze (jest wyciszony)."; return; }
        var chat = PlayerVoiceChat.instance;
        var punClient = PunVoiceClient.ExistingInstance;
        var currentRecorder = chat ? RecorderField.GetValue(chat) as Recorder : null;
        // Needs the voice chat's recorder and a PUN voice client that is in a room.
        if (!currentRecorder || !punClient || punClient.Client?.InRoom != true) { status = "Czat glosowy nie jest jeszcze polaczony."; return; }
        if (!entry.Clip || entry.Clip.loadState == AudioDataLoadState.Failed) { HideUnavailable(entry); return; }
        savedSource = currentRecorder.SourceType;
        savedFactory = currentRecorder.InputFactory;
        savedTransmit = currentRecorder.TransmitEnabled; savedDetection = currentRecorder.VoiceDetection;
        savedRecording = currentRecorder.RecordingEnabled;
        dsp = currentRecorder.GetComponent<WebRtcAudioDsp>(); savedDsp = dsp && dsp.enabled;
        recorder = currentRecorder;
        try
        {
            var preferredRate = (int)recorder.SamplingRate;
            dspRate = AudioSettings.outputSampleRate;
            // The stream uses the recorder's sampling rate, mono and the entry's volume.
            // SoundInput reports the same rate and one channel.
            playback.Begin(preferredRate, 1, entry.Volume);
            input = new SoundInput(playback, preferredRate); playing = entry;
            // The recorder has three seconds to adopt the new input before TickTransmission gives
            // up.
            deadline = Time.realtimeSinceStartup + 3f;
            drainUntil = 0;
            if (savedDsp) dsp.enabled = false;
            // Transmission stays off until TickTransmission sees the new voice. Voice detection is
            // turned off as well, so the clip is not gated.
            recorder.TransmitEnabled = false;
            recorder.VoiceDetection = false;
            // The factory returns this captured instance even after Stop clears the input field.
            var localInput = input;
            recorder.InputFactory = () => localInput;
            recorder.SourceType = Recorder.InputSourceType.Factory;
            recorder.RecordingEnabled = true;
            status = "Uruchamianie transmisji...";
        }
        catch (Exception error) { Stop(); status = "Blad transmisji: " + error.Message; Plugin.Log(error.ToString()); }
    }

    private void TickTransmission()
    {
        // Ends playback if the host dies or is no longer master, or if the voice chat has switched
        // to a different recorder.
        if (!HostAlive()) { Stop(); return; }
        if (!PlayerVoiceChat.instance || RecorderField.GetValue(PlayerVoiceChat.instance) != (object)recorder)
        { Stop(); return; }
        var now = Time.realtimeSinceStartup;
        var localVoice = VoiceField.GetValue(recorder) as LocalVoice;
        // Until the recorder reports SoundInput as its input and a real LocalVoice, this only
        // waits for the three-second deadline.
        if (InputField.GetValue(recorder) != input || localVoice == null || localVoice == LocalVoiceAudioDummy.Dummy)
        {
            if (now >= deadline) { Stop(); status = "Czat glosowy nie uruchomil zrodla dzwieku."; Plugin.Log(status); }
            return;
        }
        if (voice == null)
        {
            // First ready frame: the deadline becomes the clip length plus 3 s. The preview plays
            // at volume 1 and is scaled by localGain in the filter.
            voice = localVoice; initialFrames = voice.FramesSent;
            playStarted = now; deadline = now + playing.Clip.length + 3f;
            preview.clip = playing.Clip; localGain = playing.Volume; preview.volume = 1f;
            recorder.TransmitEnabled = true; preview.Play();
            status = playing.Enemy + " / " + playing.Label;
            Plugin.Log("Voice source ready: " + status);
        }
        else if (voice != localVoice) { Stop(); status = "Kanal glosowy zostal przelaczony."; return; }
        // Ignores the first 0.25 s after start. Once the preview has stopped, it allows 0.35 s for
        // queued frames to go out. For a 2 s clip started at t = 10, the deadline is 15 and
        // playback ends near 12.35.
        if (!preview.isPlaying && now > playStarted + .25f && drainUntil == 0) drainUntil = now + .35f;
        if (now >= deadline || (drainUntil > 0 && now >= drainUntil))
        {
            var sent = voice.FramesSent - initialFrames; var finished = playing;
            // Samples arrived but none rose above 1e-6, so the clip is treated as silent and
            // hidden.
            var wholeClipRejected = playback.Received > 0 && playback.Peak <= .000001f;
            Plugin.Log("Voice clip finished: sent frames=" + sent + ", decoded samples=" + playback.Received +
                ", targets=" + (voice.TargetPlayers == null ? "room" : voice.TargetPlayers.Length.ToString()));
            Stop();
            if (wholeClipRejected) HideUnavailable(finished);
            else if (sent <= 0) status = "Czat glosowy nie wyslal dzwieku. Sprawdz polaczenie.";
        }
    }

    /// <summary>
    /// While this chat uses the soundboard's recorder, transmission is forced on only once the
    /// voice is ready, and kept off before that.
    /// </summary>
    internal void KeepTransmitting(PlayerVoiceChat chat)
    {
        if (recorder && RecorderField.GetValue(chat) == (object)recorder) recorder.TransmitEnabled = voice != null;
    }

    /// <summary>
    /// Transmission is switched off before the source and factory are swapped back, then recording
    /// and transmission return to their saved values. With no recorder held, only the preview and
    /// buffer stop, so every teardown path can call it.
    /// </summary>
    private void Stop()
    {
        if (preview) preview.Stop(); playback.Stop();
        if (recorder)
        {
            recorder.TransmitEnabled = false; recorder.SourceType = savedSource; recorder.InputFactory = savedFactory;
            recorder.VoiceDetection = savedDetection;
            if (dsp) dsp.enabled = savedDsp;
            recorder.RecordingEnabled = savedRecording; recorder.TransmitEnabled = savedTransmit;
        }
        playing = null; voice = null; recorder = null; dsp = null; input = null;
    }

    private void OnDisable()
    {
        Stop();
        // Clears scanning too, so Refresh can start a new scan after re-enabling.
        if (scanRoutine != null) StopCoroutine(scanRoutine);
        scanRoutine = null; scanning = false;
    }

    /// <summary>
    /// Destroys the textures made by Flat and releases the shared instance.
    /// </summary>
    private void OnDestroy() { Stop(); foreach (var t in new[] { panelTexture, normalTexture, activeTexture, hoverTexture }) if (t) UnityEngine.Object.Destroy(t); if (Instance == this) Instance = null; }

    /// <summary>
    /// A 1x1 texture used as a solid background for the styles.
    /// </summary>
    private static Texture2D Flat(Color color)
    {
        var texture = new Texture2D(1, 1);
        texture.SetPixel(0, 0, color);
        texture.Apply();
        return texture;
    }

    private void BuildStyles()
    {
        // Built once, from inside OnGUI, because GUI.skin is only available during GUI calls.
        if (titleStyle != null) return;
        panelTexture = Flat(new Color(.055f, .063f, .067f, .97f));
        normalTexture = Flat(new Color(.105f, .12f, .12f));
        activeTexture = Flat(new Color(.29f, .255f, .12f));
        hoverTexture = Flat(new Color(.19f, .21f, .19f));
        titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 27, fontStyle = FontStyle.Bold };
        titleStyle.normal.textColor = Accent;
        labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 17, fontStyle = FontStyle.Bold };
        labelStyle.normal.textColor = new Color(.9f, .92f, .84f);
        smallStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true };
        smallStyle.normal.textColor = new Color(.64f, .7f, .66f);
        tabStyle = new GUIStyle(GUI.skin.button) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(5,5,4,4), clipping = TextClipping.Clip };
        tabStyle.normal.background = normalTexture; tabStyle.normal.textColor = new Color(.8f,.85f,.8f);
        tabStyle.hover.background = hoverTexture; tabStyle.active.background = activeTexture;
        activeTabStyle = new GUIStyle(tabStyle); activeTabStyle.normal.background = activeTexture; activeTabStyle.normal.textColor = Accent;
        rowStyle = new GUIStyle(tabStyle) { alignment = TextAnchor.MiddleLeft, fontSize = 15, padding = new RectOffset(12,8,4,4) };
        activeRowStyle = new GUIStyle(rowStyle); activeRowStyle.normal.background = activeTexture; activeRowStyle.normal.textColor = Accent;
    }

    private void OnGUI()
    {
        if (!open) return;
        BuildStyles();
        var oldMatrix = GUI.matrix; var oldColor = GUI.color; var oldDepth = GUI.depth;
        // Lays out in 1080p units. At 720p the scale is 0.667, so the layout still sees a height
        // of 1080. The clamp keeps text readable on small screens and bounded on large ones.
        var scale = Mathf.Clamp(Screen.height / 1080f, .6f, 1.3f);
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
        GUI.depth = -100;

        var panelW = Mathf.Min(510, Screen.width / scale - 32);
        var panelH = Mathf.Min(790, Screen.height / scale - 48);
        var x = Screen.width / scale - panelW - 20;
        var y = 24f;
        GUI.DrawTexture(new Rect(x, y, panelW, panelH), panelTexture);
        GUI.color = Accent; GUI.DrawTexture(new Rect(x, y, 4, panelH), Texture2D.whiteTexture); GUI.DrawTexture(new Rect(x, y, panelW, 3), Texture2D.whiteTexture); GUI.color = Color.white;
        GUI.Label(new Rect(x + 20, y + 14, panelW - 40, 36), "ENEMY SOUNDBOARD", titleStyle);
        GUI.Label(new Rect(x + 20, y + 52, panelW - 40, 25), "WYBIERZ PRZECIWNIKA", smallStyle);

        // The enemy tabs form a three-column grid with 32-unit rows. Its viewport is 34 to 132
        // units tall, and more rows scroll. For 10 enemies there are 4 rows, giving 128.
        var tabRows = Mathf.Min(132, Mathf.Max(34, Mathf.Ceil(enemies.Count / 3f) * 32));
        var tabViewport = new Rect(x + 18, y + 80, panelW - 36, tabRows);
        tabScroll = GUI.BeginScrollView(tabViewport, tabScroll, new Rect(0, 0, panelW - 56, Mathf.Max(tabRows, Mathf.Ceil(enemies.Count / 3f) * 32)), false, false);
        var tabW = (panelW - 64) / 3;
        for (var i = 0; i < enemies.Count; i++)
            if (GUI.Button(new Rect((i % 3) * (tabW + 4), (i / 3) * 32, tabW, 28), enemies[i], i == tab ? activeTabStyle : tabStyle)) SelectTab(i);
        GUI.EndScrollView();

        var top = y + 96 + tabRows;
        GUI.Label(new Rect(x + 20, top, panelW - 40, 28), enemies.Count > 0 ? enemies[tab].ToUpperInvariant() : "BRAK PRZECIWNIKOW", labelStyle);
        var rows = Mathf.Ceil(kinds.Count / 3f) * 30;
        var kindW = (panelW - 44) / 3;
        for (var i = 0; i < kinds.Count; i++)
            if (GUI.Button(new Rect(x + 18 + (i % 3) * (kindW + 4), top + 34 + (i / 3) * 30, kindW, 26), kinds[i], i == kind ? activeTabStyle : tabStyle)) SelectKind(i);
        var listTop = top + 44 + rows;
        GUI.Label(new Rect(x + 20, listTop, panelW - 40, 22), filtered.Count + " dzwiekow", smallStyle);
        listTop += 28;
        // The list shows as many 34-unit rows as fit above the status area, and at least one.
        var visible = Math.Max(1, (int)((y + panelH - 120 - listTop) / 34));
        // Keeps the selection centered where possible. With 20 entries, 10 visible and selected at
        // 15, first is 10 after clamping, so rows 10–19 show.
        var first = Mathf.Clamp(selected - visible / 2, 0, Math.Max(0, filtered.Count - visible));
        for (var i = first; i < Math.Min(filtered.Count, first + visible); i++)
        {
            var entry = filtered[i];
            if (!entry.Clip) continue;
            var text = (i == selected ? ">  " : "    ") + entry.Label + "   (" + entry.Clip.length.ToString("0.0") + " s)";
            // Stops drawing this pass after a click, since Play can rebuild filtered through
            // HideUnavailable.
            if (GUI.Button(new Rect(x + 18, listTop + (i - first) * 34, panelW - 36, 30), text, i == selected ? activeRowStyle : rowStyle)) { selected = i; Play(entry); break; }
        }
        if (filtered.Count == 0)
            GUI.Label(new Rect(x + 20, listTop, panelW - 40, 65), scanning ? "Sprawdzanie dostepnosci nagran..." : "Brak dostepnych nagran. Katalog przygotowuje sie w tle.", smallStyle);
        GUI.Label(new Rect(x + 20, y + panelH - 112, panelW - 40, 40), (playback.Active ? "ODTWARZANIE  /  " : "") + status, smallStyle);
        GUI.Label(new Rect(x + 20, y + panelH - 68, panelW - 40, 55), "LEWO / PRAWO  przeciwnik     TAB  rodzaj\nGORA / DOL  dzwiek     ENTER  odtworz\nBACKSPACE  stop     NUMPAD 8  zamknij     F5  odswiez", smallStyle);
        // Restores the GUI state so other OnGUI code is unaffected by the scale and depth.
        GUI.matrix = oldMatrix; GUI.color = oldColor; GUI.depth = oldDepth;
    }

    /// <summary>
    /// The voice encoder reads mono frames through this from the buffer that OnAudioFilterRead
    /// fills. ReadFrame's result is returned as is. Dispose does nothing because the buffer belongs
    /// to SoundboardUI and is reused across plays.
    /// </summary>
    private sealed class SoundInput : IAudioReader<float>
    {
        private readonly AudioRelayBuffer buffer;
        public SoundInput(AudioRelayBuffer buffer, int rate) { this.buffer = buffer; SamplingRate = rate; }
        public int SamplingRate { get; }
        public int Channels => 1;
        public string Error => null;
        public bool Read(float[] samples) => buffer.ReadFrame(samples);
        public void Dispose() { }
    }
}
