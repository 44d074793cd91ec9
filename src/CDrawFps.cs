using UnityEngine;

public class CDrawFps : MonoBehaviour
{
    internal FpsCounter m_Fps;


	// Use this for initialization
	void Start ()
    {
		// Refreshes the shown rate once a second.
		m_Fps = new FpsCounter(1f);
    }
	
	// Update is called once per frame
	void Update ()
    {
        m_Fps.Update();
	}


    void OnGUI()
    {
        string str = m_Fps.GetFps().ToString("0.0") + "Fps";
        GUI.Box(new Rect(8f, 8f, 96f, 32f), str);
    }
}
