/// <summary>
/// Contextual input actions, by their slot in InputState.DefaultKeys.
/// </summary>
public enum InputAction
{
	Cancel = 2,
}
