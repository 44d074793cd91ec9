/// <summary>
/// Array helpers: arrays made with their elements, filled, cleared and copied.
/// </summary>
public static class ObjectPool
{
	/// <summary>
	/// An array of count elements; with fill, each slot holds a new element.
	/// </summary>
	public static T[] CreateArray<T>(int count, bool fill = true) where T : new()
	{
		T[] array = new T[count];
		if (fill)
		{
			for (int i = 0; i < count; i++)
				array[i] = new T();
		}
		return array;
	}

	public static TextLabel[] CreateTextLabels(int count)
	{
		return CreateArray<TextLabel>(count);
	}

	public static n.CMenu[] CreateMenus(int count)
	{
		return CreateArray<n.CMenu>(count);
	}

	/// <summary>
	/// Sets the first count slots to value; a count of -1 sets them all.
	/// </summary>
	public static void Fill<T>(T[] array, T value, int count)
	{
		System.Array.Fill(array, value, 0, count < 0 ? array.Length : count);
	}

	/// <summary>
	/// Sets every slot back to its default value.
	/// </summary>
	public static void Clear<T>(T[] array)
	{
		System.Array.Clear(array, 0, array.Length);
	}

	/// <summary>
	/// Copies all of source into destination from destinationIndex.
	/// </summary>
	public static void CopyInto<T>(T[] destination, T[] source, int destinationIndex)
	{
		System.Array.Copy(source, 0, destination, destinationIndex, source.Length);
	}

	/// <summary>
	/// A jagged array of rows; with allocateRows, each row holds columns elements.
	/// </summary>
	public static T[][] CreateJagged<T>(int rows, int columns, bool allocateRows)
	{
		T[][] array = new T[rows][];
		if (allocateRows)
		{
			for (int i = 0; i < rows; i++)
				array[i] = new T[columns];
		}
		return array;
	}
}
