// Stand-in for the Unity engine's AudioSource, AudioClip and UnityEngine.Audio.AudioMixerGroup:
// data holders; a source records what it was asked to play.
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public int samples, channels, frequency;
        public float[] m_data;
        public float length => frequency == 0 ? 0f : (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            System.Array.Copy(data, 0, m_data, offsetSamples * channels, System.Math.Min(data.Length, m_data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioMixerGroup outputAudioMixerGroup;
        public bool playOnAwake = true;
        public float spatialBlend;
        public List<(AudioClip clip, float volume)> m_oneShots = new List<(AudioClip, float)>();

        /// <summary>
        /// Only records the clip and volume in m_oneShots; unlike Unity, no sound is played.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) => m_oneShots.Add((clip, volumeScale));
    }
}
