/*
 * Runs the loaded plug-in end to end in the stubbed world. Each test gets a fresh world from
 * World.Load, captures console output and keeps the local player's Recorder. It then presses keys
 * or clicks button texts through Host and advances time with World.Run. Checks read the logged
 * lines, the texts drawn in the last frame and the Recorder's settings. Host.Drawn holds only the
 * last frame, so menu checks see what the latest step drew. One test instead starts the test
 * assembly as a separate process with an audio-test flag and reads its output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using EnemySoundboard;
using HarmonyLib;
using Photon.Pun;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using UnityEngine;
using Xunit;

// The stand-ins' world is static: tests that run it take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The plug-in loaded as the example loads it, in the example's world.</summary>
public class PluginTests
{
    /// <summary>
    /// Console.SetOut is process-wide and tests run one at a time, so this writer collects what is
    /// printed during this test, from World.Load on.
    /// </summary>
    private readonly StringWriter log = new StringWriter();
    private readonly Recorder recorder;

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from its own World.Load, and
    /// the Recorder is read only after that load.
    /// </summary>
    public PluginTests()
    {
        Console.SetOut(log);
        World.Load();
        recorder = PlayerVoiceChat.instance.recorder;
    }

    /// <summary>
    /// Joins all texts of the last frame so substring checks can span them; it is empty when
    /// nothing was drawn, as with the menu closed.
    /// </summary>
    private static string Menu => string.Join("\n", Host.Drawn);

    /// <summary>
    /// Host.Step holds the keys for one frame only; the extra 2/60 s lets a later frame's OnGUI
    /// draw the result of the key.
    /// </summary>
    private static void Press(params KeyCode[] keys)
    {
        Host.Press(keys);
        World.Run(2f / 60);
    }

    /// <summary>Waits for the catalog and opens the menu on the first enemy, Crawler.</summary>
    private static void OpenMenu()
    {
        World.Run(3);
        Press(KeyCode.Keypad8);
    }

    /// <summary>
    /// Playing switches the Recorder to Factory input with voice detection and WebRtcAudioDsp off,
    /// as the play test shows; this checks that all of it is back to microphone input with
    /// everything on.
    /// </summary>
    private void AssertRecorderRestored()
    {
        Assert.Equal(Recorder.InputSourceType.Microphone, recorder.SourceType);
        Assert.Null(recorder.InputFactory);
        Assert.True(recorder.TransmitEnabled && recorder.VoiceDetection && recorder.RecordingEnabled);
        Assert.True(recorder.GetComponent<WebRtcAudioDsp>().enabled);
    }

    /// <summary>
    /// A prefab whose only sound is one hurt clip from World.Tone; callers add it to an EnemySetup
    /// or give it an EnemyParent.
    /// </summary>
    private static SpawnObject Enemy(string name)
    {
        var prefab = new GameObject(name);
        prefab.AddComponent<EnemyCrawlerSounds>().hurt = new Sound { Sounds = new[] { World.Tone(name, 300, .3f) } };
        return new SpawnObject { Prefab = prefab };
    }

    [Fact]
    public void LoadsWithTheMenuKeyAndUnloadsItsPatches()
    {
        Assert.Contains("Enemy Soundboard ready.", log.ToString());
        Assert.Contains(Resources.FindObjectsOfTypeAll<SoundboardUI>(), ui => ui.gameObject.name == "EnemySoundboardUI");
        Assert.True(Harmony.HasAnyPatches("local.repo.enemysoundboard"));
        Press(KeyCode.Keypad8);
        Assert.Contains("ENEMY SOUNDBOARD", Menu);

        // Destroy takes effect at once in this world, so the next lines see the UI gone and the
        // patches removed without stepping a frame.
        UnityEngine.Object.Destroy(Resources.FindObjectsOfTypeAll<Plugin>()[0].gameObject);
        Assert.Empty(Resources.FindObjectsOfTypeAll<SoundboardUI>());
        Assert.False(Harmony.HasAnyPatches("local.repo.enemysoundboard"));

        Directory.CreateDirectory("BepInEx/config");
        // A BepInEx config that moves the menu key to F9; the finally block deletes it so later
        // tests load with the default Keypad8.
        File.WriteAllText("BepInEx/config/local.repo.enemysoundboard.cfg", "[Controls]\n# Default value: Keypad8\nMenuKey = F9\n");
        try
        {
            World.Load();
            Press(KeyCode.Keypad8);
            Assert.Empty(Host.Drawn);
            Press(KeyCode.F9);
            Assert.Contains("ENEMY SOUNDBOARD", Menu);
        }
        finally { File.Delete("BepInEx/config/local.repo.enemysoundboard.cfg"); }
    }

    [Fact]
    public void BuildsTheCatalogAfterTwoSecondsAgainForNewSetupsAndOnF5()
    {
        World.Run(1.9f);
        Assert.DoesNotContain("Catalog ready", log.ToString());
        World.Run(.2f);
        Assert.Contains("7 dzwiekow / 2 przeciwnikow; skipped invalid: 1.", log.ToString());
        Press(KeyCode.Keypad8);
        Press(KeyCode.RightArrow);
        // Skips the first two drawn texts and pins the next nine in draw order; RightArrow has
        // moved the selection from Crawler to Howler, whose list marks the selected entry with
        // ">".
        Assert.Equal(new[] { "Crawler", "Howler", "HOWLER", "Atak", "Odglosy", "Smierc", "2 dzwiekow", ">  attack  #1   (0.5 s)", "    attack  #2   (0.5 s)" },
            Host.Drawn.GetRange(2, 9));

        // A setup loaded later is found at the next 10 s check; a prefab added to a known setup only on F5.
        var setup = new EnemySetup();
        setup.spawnObjects.Add(Enemy("EnemyLurkerPrefab"));
        World.Run(10.5f);
        Assert.Contains("Lurker", Host.Drawn);
        setup.spawnObjects.Add(Enemy("EnemyDrifterPrefab"));
        // Eleven seconds span at least one more 10 s check, so Drifter's absence here is not a
        // matter of timing.
        World.Run(11);
        Assert.DoesNotContain("Drifter", Host.Drawn);
        Press(KeyCode.F5);
        World.Run(.2f);
        Assert.Contains("Drifter", Host.Drawn);
    }

    [Fact]
    public void BuildsTheCatalogFromEnemyParentsWhereNoSetupExists()
    {
        UnityEngine.Object.Destroy(Resources.FindObjectsOfTypeAll<EnemySetup>()[0]);
        Enemy("EnemyLurker(Clone)").Prefab.AddComponent<EnemyParent>();
        OpenMenu();
        Assert.Contains("1 dzwiekow / 1 przeciwnikow", Menu);
        Assert.Contains("LURKER", Menu);
    }

    [Fact]
    public void MenuKeysAndClicksMoveTheSelection()
    {
        OpenMenu();
        Assert.Contains("CRAWLER", Menu);
        Press(KeyCode.RightArrow);
        Press(KeyCode.Tab);
        Assert.Contains(">  idle  #1   (0.6 s)", Menu);
        Press(KeyCode.LeftShift, KeyCode.Tab);
        Press(KeyCode.LeftShift, KeyCode.Tab);
        Assert.Contains(">  death Scream  #1   (1.0 s)", Menu);
        Press(KeyCode.Tab);
        Press(KeyCode.PageDown);
        Assert.Contains(">  attack  #2   (0.5 s)", Menu);
        Press(KeyCode.UpArrow);
        Assert.Contains(">  attack  #1   (0.5 s)", Menu);

        // A click matches any button whose text contains it and is taken by the next frame only,
        // so each click needs its own run.
        Host.Click("Crawler");
        World.Run(2f / 60);
        Host.Click("Ruch");
        World.Run(2f / 60);
        Assert.Contains(">  footstep  #1   (0.3 s)", Menu);
        Press(KeyCode.Escape);
        Assert.Empty(Host.Drawn);
        Press(KeyCode.Keypad8);
        Press(KeyCode.Keypad8);
        Assert.Empty(Host.Drawn);
    }

    [Fact]
    public void PlaysAClipIntoTheVoiceChatAndRestoresTheRecorder()
    {
        OpenMenu();
        Press(KeyCode.KeypadEnter);
        Assert.Equal(Recorder.InputSourceType.Factory, recorder.SourceType);
        Assert.False(recorder.VoiceDetection || recorder.GetComponent<WebRtcAudioDsp>().enabled);
        World.Run(1.5f);
        Assert.Contains("Voice source ready: Crawler / hurt  #1", log.ToString());
        // The stub Recorder counts one sent frame per 20 ms read, so the regex accepts 15 to 29
        // frames, about 0.3 to 0.58 s of audio.
        Assert.Matches(@"Voice clip finished: sent frames=(1[5-9]|2\d),", log.ToString());
        AssertRecorderRestored();
        Assert.DoesNotContain("nie wyslal", Menu);
    }

    [Fact]
    public void RefusesToPlayWhenNotTheLiveHostMutedOrNotConnected()
    {
        OpenMenu();
        PhotonNetwork.IsMasterClient = false;
        Press(KeyCode.Return);
        Assert.Contains("Dostepne dla zywego gospodarza w rozgrywce.", Menu);
        PhotonNetwork.IsMasterClient = true;
        DataDirector.instance.toggleMute = true;
        Press(KeyCode.Return);
        Assert.Contains("Wlacz czat glosowy w grze (jest wyciszony).", Menu);
        DataDirector.instance.toggleMute = false;
        PunVoiceClient.ExistingInstance.Client.InRoom = false;
        Press(KeyCode.Return);
        Assert.Contains("Czat glosowy nie jest jeszcze polaczony.", Menu);
        AssertRecorderRestored();
    }

    [Fact]
    public void SaysWhenTheVoiceNeverStartsOrSendsNothing()
    {
        OpenMenu();
        // A disabled Recorder gets no Update, so the stub never starts a voice on the plug-in's
        // input.
        recorder.enabled = false;
        Press(KeyCode.Return);
        World.Run(3.2f);
        Assert.Contains("Czat glosowy nie uruchomil zrodla dzwieku.", Menu);
        recorder.enabled = true;
        AssertRecorderRestored();

        // A clip shorter than one 20 ms voice frame is played but never sent.
        var blip = Enemy("EnemyBlip");
        blip.Prefab.GetComponent<EnemyCrawlerSounds>().hurt.Sounds = new[] { World.Tone("blip", 500, .01f) };
        new EnemySetup().spawnObjects.Add(blip);
        Press(KeyCode.F5);
        World.Run(.2f);
        Press(KeyCode.LeftArrow);
        // The stub Recorder reads only whole 20 ms frames, 48000 / 50 = 960 samples per channel,
        // so the 10 ms blip yields none and nothing is sent.
        Press(KeyCode.Return);
        World.Run(1);
        Assert.Contains("Czat glosowy nie wyslal dzwieku. Sprawdz polaczenie.", Menu);
    }

    [Fact]
    public void HidesACompressedClipThatPlaysAsSilence()
    {
        OpenMenu();
        // Tab and DownArrow select footstep #2; after it plays, its entry is gone and the count
        // drops to 1.
        Press(KeyCode.Tab);
        Press(KeyCode.DownArrow);
        Press(KeyCode.Return);
        World.Run(1.5f);
        Assert.Contains("Voice source ready: Crawler / footstep  #2", log.ToString());
        Assert.Contains("Niedostepny dzwiek zostal ukryty. F5 odswieza liste.", Menu);
        Assert.Contains("1 dzwiekow", Menu);
        Assert.DoesNotContain("footstep  #2", Menu);
    }

    [Fact]
    public void BackspaceStopsTheClipAndRestoresTheRecorder()
    {
        OpenMenu();
        Press(KeyCode.Return);
        World.Run(.2f);
        Assert.Contains("ODTWARZANIE  /  Crawler / hurt  #1", Menu);
        Press(KeyCode.Backspace);
        Assert.Contains("Crawler / hurt  #1", Menu);
        Assert.DoesNotContain("ODTWARZANIE", Menu);
        AssertRecorderRestored();
        World.Run(2);
        Assert.DoesNotContain("Voice clip finished", log.ToString());
    }

    [Fact]
    public void HoldsTheGamesTransmitOffUntilTheClipsVoiceIsLive()
    {
        OpenMenu();
        // A single Host.Step, not World.Run, so the state is checked after exactly one frame,
        // before the voice on the new input is live.
        Host.Press(KeyCode.Return);
        Host.Step(1f / 60);
        Assert.False(recorder.TransmitEnabled);
        Assert.DoesNotContain("Voice source ready", log.ToString());
        World.Run(.2f);
        Assert.Contains("Voice source ready", log.ToString());
        Assert.True(recorder.TransmitEnabled);
        World.Run(1.5f);
        Assert.Contains("Voice clip finished", log.ToString());
        AssertRecorderRestored();
    }

    [Fact]
    public void AudioTestFlagRunsTheDecodeProbe()
    {
        // Runs the built test assembly again under dotnet with the flag, writing "wait 5" to
        // standard input and then closing it so the process reads no more.
        var start = new ProcessStartInfo("dotnet", "\"" + typeof(World).Assembly.Location + "\" --enemy-soundboard-audio-test")
            { RedirectStandardInput = true, RedirectStandardOutput = true };
        using var process = Process.Start(start);
        process.StandardInput.WriteLine("wait 5");
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // The [1-9]\d* part requires a positive sample count on three crawl_ clips; crawl_hush
        // must report 15200 samples with a peak of 0.
        Assert.Equal(3, Regex.Matches(output, @"Native decode probe: Crawler / crawl_\w+ / CompressedInMemory samples=[1-9]\d* peak=").Count);
        Assert.Contains("/ crawl_hush / CompressedInMemory samples=15200 peak=0\n", output);
    }
}
