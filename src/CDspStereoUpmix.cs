using UnityEngine;



/// <summary>
/// hack to make 4.x surround stereo ouput to a -true- 5.0 surround
/// assign to the one object with an AudioListener in the scene.
/// HOWEVER, Unity has to be configured for 'Surround' FIRST (in Preferences | Audio | 'Standard Speaker Mode').
/// AND
/// Windows Sound Panel has to be Active Speakers '5.0' to test with headphones properly
/// </summary>
public class CDspStereoUpmix : MonoBehaviour
{
	public float m_GlobalScale = 0.9f;
	public float m_BackScale = 0.9f;
	public float m_CenterScale = 0.5f;
	public float m_BassScale = 0.5f;
	public float m_StereoScale = 1f;


    /// <summary>
    /// Runs on the audio thread; data is interleaved, one frame of 'channels' samples per step.
    /// </summary>
    void OnAudioFilterRead(float[] data, int channels)
    {
        // Front channels are scaled first so the centre and rear channels derive from the already
        // scaled values.
        if (channels >= 6)  // 5.0 surround
            for (int i = 0; i < data.Length; i += channels)
            {
                data[i] *= m_GlobalScale;           // FL (L/C in Unity)
                data[i + 1] *= m_GlobalScale;       // FR
                // Example: L 1.0 and R 1.0 with default scales become 0.9 each, centre
                // (0.9+0.9)*0.5 = 0.9, rears 0.81.
                data[i + 2] = (data[i] + data[i + 1]) * m_CenterScale;  // C (R/C in Unity)
                data[i + 4] = data[i] * m_BackScale;    // RL
                data[i + 5] = data[i + 1] * m_BackScale;// RR (3/RL? in Unity)
            }
        else if (channels >= 5) // 4.1 'quad + bass' surround
            for (int i = 0; i < data.Length; i += channels)
            {
                data[i] *= m_GlobalScale;           // FL (L/C in Unity)
                data[i + 1] *= m_GlobalScale;       // FR
                data[i + 2] = (data[i] + data[i + 1]) * m_CenterScale;  // C (R/C in Unity)
                data[i + 3] = data[i] * m_BackScale;    // RL
                data[i + 4] = data[i + 1] * m_BackScale;// RR (3/RL? in Unity)
            }
        else if (channels >= 4) // 4.0 'quad' surround
            for (int i = 0; i < data.Length; i += channels)
            {
                data[i] *= m_GlobalScale;           // FL (L/C in Unity)
                data[i + 1] *= m_GlobalScale;       // FR
                data[i + 2] = data[i] * m_BackScale;    // RL
                data[i + 3] = data[i + 1] * m_BackScale;// RR (3/RL? in Unity)
            }
    }
}
