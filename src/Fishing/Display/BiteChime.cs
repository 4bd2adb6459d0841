/*
 * Synthesizes a two-note chime once, caches it, and plays it through a given audio source. The
 * clip is built on first use of Clip. Each note is added into a shared sample buffer, so the
 * second note overlaps the tail of the first.
 */
using System.Reflection;
using UnityEngine;

namespace FeelGood.Fishing.Display
{
    /// <summary>A two-note ascending chime, made in code. Plays on the GUI audio group when
    /// the source has no group of its own.</summary>
    internal static class BiteChime
    {
        static AudioClip _clip;
        /// <summary>
        /// Counts calls to Play that reach PlayOneShot.
        /// </summary>
        public static int Played;
        public static AudioClip Clip => _clip != null ? _clip : (_clip = Make());

        public static void Play(AudioSource source)
        {
            if (source == null) return;
            // The mixer group is assigned on the source itself, so it stays set for every later
            // sound that source plays.
            if (source.outputAudioMixerGroup == null && AudioMan.instance != null) source.outputAudioMixerGroup = AudioMan.instance.m_guiMixer;
            source.PlayOneShot(Clip, 0.7f);
            Played++;
        }

        static AudioClip Make()
        {
            // A and the E a fifth above: struck tones with a short decay.
            const int rate = 44100;
            // 0.42 s at 44100 Hz gives 18522 mono samples.
            var data = new float[(int)(rate * (0.14 + 0.28f))];
            Note(data, rate, 0f, 880f);
            // Starts at sample 5292, while the first note is still ringing.
            Note(data, rate, 0.12f, 1318.5f);
            var c = AudioClip.Create("fg_bite", data.Length, 1, rate, false);
            // When this reflection lookup finds no SetData, the clip is returned without data.
            typeof(AudioClip).GetMethod("SetData", BindingFlags.Instance | BindingFlags.Public, null,
                    new[] { typeof(float[]), typeof(int) }, null)
                ?.Invoke(c, new object[] { data, 0 });
            return c;
        }

        static void Note(float[] data, int rate, float start, float hz)
        {
            int s = (int)(start * rate);
            for (int i = s; i < data.Length; i++)
            {
                float u = (i - s) / (float)rate;
                // Linear rise over 8 ms, then an exponential decay at rate 11 per second.
                float env = Mathf.Min(1f, u / 0.008f) * Mathf.Exp(-u * 11f);
                float v = Mathf.Sin(2 * Mathf.PI * hz * u) + 0.3f * Mathf.Sin(2 * Mathf.PI * hz * 2.76f * u) * Mathf.Exp(-u * 20f);
                // Each note adds into the buffer at 0.4 scale, and the clamp caps the sum where
                // the notes overlap.
                data[i] = Mathf.Clamp(data[i] + v * env * 0.4f, -1, 1);
            }
        }
    }
}
