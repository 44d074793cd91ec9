/// <summary>
/// Three fixed-point numbers, indexed 0 to 2.
/// </summary>
public struct VectorValue
{
	public FixedPoint x;
	public FixedPoint y;
	public FixedPoint z;

	public VectorValue(FixedPoint x, FixedPoint y, FixedPoint z)
	{
		this.x = x;
		this.y = y;
		this.z = z;
	}

	public FixedPoint this[int index]
	{
		get
		{
			switch (index)
			{
			case 0:
				return x;
			case 1:
				return y;
			case 2:
				return z;
			}
			throw new System.IndexOutOfRangeException("Index " + index + " for VectorValue is out of range");
		}
		set
		{
			switch (index)
			{
			case 0:
				x = value;
				break;
			case 1:
				y = value;
				break;
			case 2:
				z = value;
				break;
			default:
				throw new System.IndexOutOfRangeException("Index " + index + " for VectorValue is out of range");
			}
		}
	}
}
