// Stand-ins for the game's own types that the plug-in uses, with the field names it reads by
// reflection. The host sets their instances and values.
using System.Collections.Generic;
using Photon.Voice.Unity;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public bool deadSet;
}

public class DataDirector : MonoBehaviour
{
    public static DataDirector instance;
    public bool toggleMute;
}

public class PlayerVoiceChat : MonoBehaviour
{
    public static PlayerVoiceChat instance;
    public Recorder recorder;

    // The game's voice chat keeps the microphone open: it turns transmit on every frame.
    private void Update() { if (recorder) recorder.TransmitEnabled = true; }
}

public class EnemySetup : ScriptableObject { public List<SpawnObject> spawnObjects = new List<SpawnObject>(); }

public class SpawnObject { public GameObject Prefab; }

public class EnemyParent : MonoBehaviour { }

public class Sound
{
    public AudioClip[] Sounds;
    public float Volume = 1f;
}
