// Stand-in for the game's AudioMan: the game's sound manager, here only the mixer group its
// interface sounds play through.
using UnityEngine;
using UnityEngine.Audio;

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;

    public AudioMixerGroup m_guiMixer;

    public void Awake()
    {
        instance = this;
    }
}
