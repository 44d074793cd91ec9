/*
 * Forwards the camera's Unity OnPreRender callback to CGameSys.m_pCurrent.
 */
using UnityEngine;

public class CUnityEventRedirect : MonoBehaviour {

	void OnPreRender() {
        	CGameSys.m_pCurrent.OnPreRender();
	}
}
