public enum InputAction
{
	Cancel = 0,
}
