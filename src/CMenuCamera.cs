/*
 * Swaps the global RenderSettings to a menu lighting setup while the component is enabled and puts
 * the previous values back when it is disabled. OnEnable records every setting it may change in
 * the saved fields before overriding them, and OnDisable restores from those fields, so the two
 * must stay paired. A negative intensity field means the scene's value is left untouched.
 */
using UnityEngine;
using UnityEngine.Rendering;

public class CMenuCamera : MonoBehaviour
{
	// ###########################################################################
	// Members
	// ###########################################################################
	public Material m_SkyboxMaterial;
	public Light m_SunSource;
	public float m_AmbientIntensity = -1.0f;
	public float m_ReflectionIntensity = -1.0f;
	public Cubemap m_CustomReflection;

	internal Material savedSkybox;
	internal Light savedSun;
	internal float savedAmbientIntensity;
	internal float savedReflectionIntensity;
	internal AmbientMode savedAmbientMode;
	internal DefaultReflectionMode savedReflectionMode;
	internal Cubemap savedCustomReflection;

	// ###########################################################################
	// MonoBehaviour Functions
	// ###########################################################################
	void OnEnable()
	{
		savedSkybox = RenderSettings.skybox;
		savedSun = RenderSettings.sun;
		savedAmbientIntensity = RenderSettings.ambientIntensity;
		savedReflectionIntensity = RenderSettings.reflectionIntensity;
		savedAmbientMode = RenderSettings.ambientMode;
		savedReflectionMode = RenderSettings.defaultReflectionMode;
		savedCustomReflection = RenderSettings.customReflection;

		RenderSettings.ambientMode = AmbientMode.Skybox;
		// Reflections come from m_CustomReflection when one is set, otherwise from the skybox.
		RenderSettings.defaultReflectionMode = (m_CustomReflection != null ? DefaultReflectionMode.Custom : DefaultReflectionMode.Skybox);
		if (m_CustomReflection != null)
		{
			RenderSettings.customReflection = m_CustomReflection;
		}

		if (m_SunSource != null)
		{
			RenderSettings.sun = m_SunSource;
		}

		if (m_SkyboxMaterial != null)
		{
			RenderSettings.skybox = m_SkyboxMaterial;

			// Applies the intensities at once and rebuilds environment lighting from the new
			// skybox; with no skybox set, neither happens here.
			OnPreRender();
			DynamicGI.UpdateEnvironment();
		}
	}

	// ###########################################################################
	void OnPreRender()
	{
		// Unity calls OnPreRender for scripts on a Camera, so the intensities are reapplied before
		// each render of this camera.
		if (m_AmbientIntensity >= 0.0f)
		{
			RenderSettings.ambientIntensity = m_AmbientIntensity;
		}

		if (m_ReflectionIntensity >= 0.0f)
		{
			RenderSettings.reflectionIntensity = m_ReflectionIntensity;
		}
	}

	// ###########################################################################
	private void OnDisable()
	{
		// Each restore uses the same test that guarded its override, so settings this component
		// never touched keep their current values.
		if (m_SunSource != null)
		{
			RenderSettings.sun = savedSun;
		}

		if (m_SkyboxMaterial != null)
		{
			RenderSettings.skybox = savedSkybox;
		}

		if (m_AmbientIntensity >= 0.0f)
		{
			RenderSettings.ambientIntensity = savedAmbientIntensity;
		}

		if (m_ReflectionIntensity >= 0.0f)
		{
			RenderSettings.reflectionIntensity = savedReflectionIntensity;
		}

		// These three are restored unconditionally. customReflection is overwritten only when
		// m_CustomReflection is set; otherwise this writes back the value read in OnEnable.
		RenderSettings.ambientMode = savedAmbientMode;
		RenderSettings.defaultReflectionMode = savedReflectionMode;
		RenderSettings.customReflection = savedCustomReflection;

		if (m_SkyboxMaterial != null)
		{
			DynamicGI.UpdateEnvironment();
		}
	}

	// ###########################################################################
}
