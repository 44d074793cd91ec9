/// <summary>
/// Three floats (bn is the third), the float form of a VectorValue.
/// </summary>
public struct gs
{
	public float x;
	public float y;
	public float bn;

	public gs(float x, float y, float bn)
	{
		this.x = x;
		this.y = y;
		this.bn = bn;
	}
}
