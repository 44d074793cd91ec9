using UnityEngine;

public class CDontDestroyOnLoad : MonoBehaviour
{
	/// <summary>
	/// Keeps the object across scene loads from the moment it wakes.
	/// </summary>
	void Awake()
	{
		DontDestroyOnLoad(this);
	}
}
