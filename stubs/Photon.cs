// Stand-ins for Photon PUN and Photon Voice: the flags and members the plug-in calls, and a Recorder
// that restarts on its input and, while transmitting, sends 20 ms frames read from it. There is no
// network and no microphone.
using System;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        /// <summary>
        /// Plain settable flags in this stub; in PUN, InRoom and IsMasterClient are read-only and
        /// follow the client's connection and room state.
        /// </summary>
        public static bool InRoom { get; set; }
        public static bool IsMasterClient { get; set; }
    }
}

namespace Photon.Voice
{
    public interface IAudioDesc : IDisposable
    {
        int SamplingRate { get; }
        int Channels { get; }
        string Error { get; }
    }

    public interface IAudioReader<T> : IAudioDesc { bool Read(T[] buffer); }

    public class LocalVoice
    {
        public int FramesSent { get; internal set; }
        public int[] TargetPlayers { get; }
    }

    public sealed class LocalVoiceAudioDummy : LocalVoice { public static readonly LocalVoiceAudioDummy Dummy = new LocalVoiceAudioDummy(); }
}

namespace Photon.Voice.Unity
{
    public enum SamplingRate { Sampling48000 = 48000 }

    public class Recorder : MonoBehaviour
    {
        public enum InputSourceType { Microphone, Factory }

        private InputSourceType sourceType;
        private Func<IAudioDesc> inputFactory;
        private bool recordingEnabled, restart;
        private LocalVoice voice = LocalVoiceAudioDummy.Dummy;
        private IAudioDesc inputSource;

        public bool TransmitEnabled { get; set; }
        public bool VoiceDetection { get; set; }
        public SamplingRate SamplingRate { get; set; } = SamplingRate.Sampling48000;
        public InputSourceType SourceType { get => sourceType; set { sourceType = value; restart = true; } }
        public Func<IAudioDesc> InputFactory { get => inputFactory; set { inputFactory = value; restart = true; } }
        public bool RecordingEnabled { get => recordingEnabled; set { recordingEnabled = value; restart = true; } }

        private void Update()
        {
            if (restart)
            {
                // A new voice on the factory's input; other sources run with no input here.
                restart = false;
                inputSource = recordingEnabled && sourceType == InputSourceType.Factory ? inputFactory() : null;
                voice = recordingEnabled ? new LocalVoice() : LocalVoiceAudioDummy.Dummy;
            }
            if (!TransmitEnabled || !(inputSource is IAudioReader<float> reader)) return;
            var frame = new float[(int)SamplingRate / 50 * reader.Channels];
            while (reader.Read(frame)) voice.FramesSent++;
        }
    }

    public class WebRtcAudioDsp : MonoBehaviour { }
}

namespace Photon.Voice.PUN
{
    public class PunVoiceClient : MonoBehaviour
    {
        public static PunVoiceClient ExistingInstance { get; set; }
        public VoiceClient Client { get; } = new VoiceClient();
    }

    public sealed class VoiceClient { public bool InRoom { get; set; } }
}
