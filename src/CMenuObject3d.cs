using UnityEngine;

/// <summary>
/// Hides itself on the second Update after the last EnableVisible call, so callers must keep
/// calling it to stay shown.
/// </summary>
public class CMenuObject3d : MonoBehaviour
{
	// ###########################################################################
	// Members
	// ###########################################################################

	// Are we going to show this object (default = No, only show on demand)
	//  This allows to uncheck everything in designer and then on demand enable
	public bool m_Visible;

	// ############################
	// Functions
	// ############################

	// ###########################################################################
	public bool EnableVisible()
	{
		// Show
		m_Visible = true;

		// From the theme, the object was asked to be hidden
		if ( ! base.enabled )
		{
			// Need to update one more frame in order to disable
			base.enabled = true;
			// Update turned off both the GameObject and the script, so both must be turned back
			// on.
			base.gameObject.SetActive(true);

			// true only when a hidden object was just reactivated.
			return true;
		}

		return false;
	}

	// ###########################################################################
	// Unity Functions
	// ###########################################################################

	// ###########################################################################
	public void Update()
	{
		// Visible and enabled
		if (m_Visible)
		{
			// Consumes the flag: without another EnableVisible call, the next Update hides the
			// object.
			m_Visible = false;
		}

		// Hide
		else
		{
			// Hiding the object will trigger the OnDisable of the object and its children
			base.gameObject.SetActive(false);

			// Disable script to trigger OnDisable
			base.enabled = false;
		}
	}
}
