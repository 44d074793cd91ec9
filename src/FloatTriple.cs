/// <summary>
/// Three floats, the float form of a VectorValue.
/// </summary>
public struct FloatTriple
{
	public float x;
	public float y;
	public float z;

	public FloatTriple(float x, float y, float z)
	{
		this.x = x;
		this.y = y;
		this.z = z;
	}
}
