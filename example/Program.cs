// The start: does the host's part in place of the game, BepInEx and Unity's player loop. It loads
// Plugin as BepInEx does, builds a small game world, runs 60 frames a simulated second and reads
// one command a line: a key name ('+' joins keys pressed together, e.g. LeftShift+Tab),
// "wait SECONDS" or "click TEXT". After each it prints what the menu drew.
using System;
using System.Globalization;
using System.Linq;
using EnemySoundboard;
using Photon.Pun;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using UnityEngine;

public class EnemyHowlerSounds : MonoBehaviour
{
    public Sound attackSound;
    public AudioClip deathScream;
    public AudioClip[] idle;
}

public class EnemyCrawlerSounds : MonoBehaviour
{
    public Sound hurt;
    public AudioClip[] footstep;
}

public static class World
{
    public static void Load()
    {
        Host.Reset();
        // BepInEx's chainloader loads the plug-in before the game builds its scene.
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        var howler = new GameObject("EnemyHowlerPrefab");
        var voice = new GameObject("Voice");
        voice.transform.SetParent(howler.transform);
        var howlerSounds = voice.AddComponent<EnemyHowlerSounds>();
        howlerSounds.attackSound = new Sound { Sounds = new[] { Tone("howl_attack_a", 440, .5f), Tone("howl_attack_b", 550, .5f) }, Volume = .8f };
        howlerSounds.deathScream = Tone("howl_death", 220, 1f);
        // The second idle clip is silent, so the catalog skips it.
        howlerSounds.idle = new[] { Tone("howl_idle", 330, .6f), Tone("howl_broken", 0, .5f) };
        // The crawler's clips stay compressed in memory; the last one plays as silence.
        var crawler = new GameObject("EnemyCrawlerPrefab");
        var crawlerSounds = crawler.AddComponent<EnemyCrawlerSounds>();
        crawlerSounds.hurt = new Sound { Sounds = new[] { Tone("crawl_hurt", 660, .4f, AudioClipLoadType.CompressedInMemory) } };
        crawlerSounds.footstep = new[] { Tone("crawl_step", 880, .3f, AudioClipLoadType.CompressedInMemory), Tone("crawl_hush", 0, .3f, AudioClipLoadType.CompressedInMemory) };
        var setup = new EnemySetup();
        setup.spawnObjects.Add(new SpawnObject { Prefab = howler });
        setup.spawnObjects.Add(new SpawnObject { Prefab = crawler });

        // The live host player, whose voice chat is recording, transmitting and connected in a room.
        var player = new GameObject("Player");
        PlayerAvatar.instance = player.AddComponent<PlayerAvatar>();
        DataDirector.instance = player.AddComponent<DataDirector>();
        var recorder = player.AddComponent<Recorder>();
        player.AddComponent<WebRtcAudioDsp>();
        recorder.RecordingEnabled = recorder.TransmitEnabled = recorder.VoiceDetection = true;
        PlayerVoiceChat.instance = player.AddComponent<PlayerVoiceChat>();
        PlayerVoiceChat.instance.recorder = recorder;
        PunVoiceClient.ExistingInstance = player.AddComponent<PunVoiceClient>();
        PunVoiceClient.ExistingInstance.Client.InRoom = true;
        PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = true;
    }

    /// <summary>A mono 44.1 kHz sine tone at half scale; 0 Hz gives silence.</summary>
    public static AudioClip Tone(string name, float hertz, float seconds, AudioClipLoadType loadType = AudioClipLoadType.DecompressOnLoad)
    {
        var samples = new float[(int)(44100 * seconds)];
        for (var i = 0; i < samples.Length; i++) samples[i] = .5f * (float)Math.Sin(2 * Math.PI * hertz * i / 44100);
        var clip = AudioClip.Create(name, samples.Length, 1, 44100, false);
        clip.SetData(samples, 0);
        clip.loadType = loadType;
        return clip;
    }

    public static void Run(float seconds)
    {
        for (var frame = 0; frame < Math.Round(seconds * 60); frame++) Host.Step(1f / 60);
    }

    public static void Main()
    {
        Load();
        for (string line; (line = Console.ReadLine()) != null;)
        {
            var command = line.Trim();
            try
            {
                if (command.StartsWith("wait ")) Run(float.Parse(command.Substring(5), CultureInfo.InvariantCulture));
                else if (command.StartsWith("click ")) { Host.Click(command.Substring(6)); Run(2f / 60); }
                else if (command.Length > 0) { Host.Press(command.Split('+').Select(key => Enum.Parse<KeyCode>(key.Trim(), true)).ToArray()); Run(2f / 60); }
            }
            catch (SystemException error) when (error is ArgumentException || error is FormatException) { Console.WriteLine("Unknown command: " + command); }
            Console.WriteLine(Host.Drawn.Count == 0 ? "(menu closed)" : "| " + string.Join(Environment.NewLine + "| ", Host.Drawn));
        }
    }
}
