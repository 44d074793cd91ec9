using UnityEngine;

public class CGammaCorrection : MonoBehaviour
{
    /// <summary>
    /// Static, so every CGammaCorrection shares one material.
    /// </summary>
    static Material	m_mat = null;

    public float	m_Gamma = 1f;


    void Start()
    {
        if (m_mat == null)
            Set(m_Gamma);
    }
    

    public void Set(float gamma)
    {
        if (m_mat == null)
        {
            // caveat: due to the way this works:
            // *subsequent* CGammaCorrection components, on other cameras, will _also_ use and set 'm_mat'
            // (first one loaded doesn't have 'm_mat' as it creates it in Start)
            // whilst you can save 'm_mat', a _Gamma hack using a single camera, don't
            // use more than one
            m_mat = Resources.Load("Materials/GammaCorrection") as Material;
            // Throws if the material resource is missing, since the result of the cast is used
            // unchecked.
            m_mat.shader = Shader.Find("Hidden/GammaCorrection");
        }

        this.m_Gamma = gamma;
    }


    void OnRenderImage(RenderTexture src, RenderTexture dst)
    {
        // Throws if Set has not run first, as Start is what loads the material.
        m_mat.SetFloat("_Gamma", m_Gamma);

        Graphics.Blit(src, dst, m_mat);
    }
}
