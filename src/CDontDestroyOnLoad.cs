using UnityEngine;

public class CDontDestroyOnLoad : MonoBehaviour
{
	/// <summary>
	/// Called from the constructor, which Unity may run off the main thread where this call is not
	/// allowed.
	/// </summary>
	CDontDestroyOnLoad()
	{
		DontDestroyOnLoad(this);
	}
}
