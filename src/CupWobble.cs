/*
 * Rocks the object around its starting local rotation with a sine wave per axis. Start stores that
 * rotation, and OnEnable resets the time origin, so each enable restarts the wave at its offset
 * phase.
 */
using UnityEngine;

public class CupWobble : MonoBehaviour
{

    #region ATTRIBUTS

    public Vector3 m_Offset;
    public Vector3 m_Speed = new Vector3(0.3f, 1f, 0.5f);
    public Vector3 m_MaxRotation = new Vector3(30, 10, 3);

    Quaternion originalRotation;
    double v_startTime;
    #endregion // ATTRIBUTS

    // ########################################################################### //
    // METHODES

    #region MONOBEHAVIOUR

    // ========================================================================== //
    // OVERRIDE

    void Start () {
        originalRotation = transform.localRotation;
    }
    
    void OnEnable() {
        v_startTime=GameUtils.TotalTime;
    }
	
    void Update () {
        Vector3 newAngle = new Vector3();

        float dt=(float)(GameUtils.TotalTime-v_startTime);
        for(int i = 0; i < 3; ++i) {
            // Each axis angle in degrees is sin(elapsed × speed + offset) × max. For example, x
            // with speed 0.3 peaks at 30 degrees.
            newAngle[i] = Mathf.Sin(dt * m_Speed[i] + m_Offset[i]) * (m_MaxRotation[i]);
        }
        transform.localRotation=Quaternion.Euler(newAngle)*originalRotation;
    }
    #endregion // MONOBEHAVIOUR
};
