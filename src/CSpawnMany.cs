/*
 * At start, spawns m_NbSpawn copies of a prefab in rows ahead of this object. Row k holds k
 * copies, the first row is 3 units forward, and each later row is 1 unit further.
 */
using UnityEngine;

public class CSpawnMany : MonoBehaviour
{
	// ###########################################################################
	// Members
	// ###########################################################################
	public int m_NbSpawn;
	public GameObject m_ObjectToSpawn;

	// ###########################################################################
	// Functions
	// ###########################################################################
	void Start()
	{
		// Refuses to clone its own GameObject, since each clone would carry this script and spawn
		// again.
		if (m_ObjectToSpawn == gameObject)
		{
			Debug.LogWarningFormat("Can't spawn object '{0}' as this script is attached to it and thus it'll recursive !\n", gameObject);
			return;
		}

		if (m_ObjectToSpawn == null)
		{
			Debug.LogWarningFormat("No object to spawn (from '{0}')\n", gameObject);
			return;
		}

		float zOffset = 3.0f;
		float offset = 1.0f;

		// Loop parameters
		GameObject ourGameObject = gameObject;
		int nbPerRow = 1;
		int nbSpawn = 0;

		while (nbSpawn < m_NbSpawn)
		{
			// Center
			Vector3 posOffset = ourGameObject.transform.position + ourGameObject.transform.forward * zOffset - ourGameObject.transform.right * offset * (float)(nbPerRow) * 0.5f;

			// Spawn group of object per "row"
			for (int nbRow = 0; nbRow < nbPerRow && nbSpawn < m_NbSpawn; ++nbRow, ++nbSpawn)
			{
				Instantiate(m_ObjectToSpawn, posOffset, Quaternion.identity);
				posOffset += ourGameObject.transform.right * offset;
			}

			// Next row
			++zOffset;
			++nbPerRow;
		}
	}
}
