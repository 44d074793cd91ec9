// Stand-in for the Unity engine: audio is a device. Clips know their length and format (WAV files are read for
// them); sources keep their state and play on with the frames until the clip ends.
using System;
using System.IO;

namespace UnityEngine
{
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6, Prologic = 7 }

    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23 }

    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }

    public enum AudioClipLoadType { DecompressOnLoad = 0, CompressedInMemory = 1, Streaming = 2 }

    public struct AudioConfiguration
    {
        public AudioSpeakerMode speakerMode;
    }

    public static class AudioSettings
    {
        static AudioConfiguration s_Configuration = new AudioConfiguration { speakerMode = AudioSpeakerMode.Stereo };

        /// <summary>The output device's widest mode: the stand-in's device is stereo.</summary>
        public static AudioSpeakerMode driverCapabilities { get { return AudioSpeakerMode.Stereo; } }
        public static AudioSpeakerMode speakerMode { get { return s_Configuration.speakerMode; } }

        public static AudioConfiguration GetConfiguration() { return s_Configuration; }

        /// <summary>Restarts the audio system with the configuration; playing sources stop, as in the engine.</summary>
        public static bool Reset(AudioConfiguration config)
        {
            s_Configuration = config;
            foreach (AudioSource source in EngineHost.Live<AudioSource>())
                source.Stop();
            // Reset always returns true here, whereas Unity returns false when the reset fails.
            return true;
        }
    }

    public sealed class AudioClip : Object
    {
        public float length { get; internal set; }
        public int samples { get; internal set; }
        public int channels { get; internal set; } = 1;
        public int frequency { get; internal set; } = 44100;
        public AudioDataLoadState loadState { get; internal set; } = AudioDataLoadState.Loaded;
        public AudioClipLoadType loadType { get; internal set; }

        /// <summary>A clip read from a sound file's header: WAV gives its format and length; anything else fails to load.</summary>
        internal static AudioClip FromFile(byte[] data, string name, bool stream)
        {
            AudioClip clip = new AudioClip { name = name, loadType = stream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad };
            // In this stub only a WAV header can be read, so a clip from any other format, such as
            // Ogg Vorbis, is marked Failed; Unity decodes those formats.
            if (!clip.ReadWave(data))
                clip.loadState = AudioDataLoadState.Failed;
            return clip;
        }

        bool ReadWave(byte[] data)
        {
            if (data == null || data.Length < 12 || data[0] != 'R' || data[1] != 'I' || data[2] != 'F' || data[3] != 'F')
                return false;
            int bytesPerFrame = 0;
            for (int pos = 12; pos + 8 <= data.Length;)
            {
                string id = System.Text.Encoding.ASCII.GetString(data, pos, 4);
                int size = BitConverter.ToInt32(data, pos + 4);
                if (id == "fmt " && pos + 24 <= data.Length)
                {
                    channels = BitConverter.ToInt16(data, pos + 10);
                    frequency = BitConverter.ToInt32(data, pos + 12);
                    bytesPerFrame = BitConverter.ToInt16(data, pos + 20);
                }
                else if (id == "data" && bytesPerFrame > 0)
                {
                    samples = Math.Min(size, data.Length - pos - 8) / bytesPerFrame;
                    length = (float)samples / frequency;
                    return true;
                }
                pos += 8 + size + (size & 1);
            }
            return false;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        float m_Volume = 1f;
        bool m_Paused;

        AudioClip m_Clip;

        /// <summary>A source whose clip is taken away stops playing.</summary>
        public AudioClip clip { get { return m_Clip; } set { m_Clip = value; if (value == null) Stop(); } }
        public float time;
        public float pitch = 1f;
        public bool loop;
        public int priority = 128;
        public float spatialBlend;
        public float panStereo;

        public float volume { get { return m_Volume; } set { m_Volume = Mathf.Clamp01(value); } }
        public bool isPlaying { get; private set; }

        public void Play()
        {
            time = 0f;
            m_Paused = false;
            isPlaying = clip != null && clip.loadState != AudioDataLoadState.Failed;
            // Each Play that starts a clip writes a log line here, which Unity's AudioSource does
            // not do.
            if (isPlaying)
                Debug.Log("Audio: " + gameObject.name + " plays " + clip.name + " (volume " + m_Volume.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + ")");
        }

        public void Stop()
        {
            isPlaying = m_Paused = false;
            time = 0f;
        }

        public void Pause()
        {
            if (isPlaying)
                m_Paused = true;
            isPlaying = false;
        }

        public void UnPause()
        {
            if (m_Paused)
                isPlaying = true;
            m_Paused = false;
        }

        /// <summary>Plays on in real time; at the end of the clip it loops or stops.</summary>
        internal void Advance(float deltaTime)
        {
            if (!isPlaying)
                return;
            time += deltaTime * pitch;
            if (time < clip.length)
                return;
            if (loop && clip.length > 0f)
                time %= clip.length;
            else
                Stop();
        }
    }
}
