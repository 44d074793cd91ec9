using System.Text;

// ###########################################################################
// Simple extension of a StringBuilder to add functionality
// Notes : System.String is also immutable (so dynamic concatenation is costly), so class also applies to it
// ###########################################################################
public class TextBuilder
{
	// ############################
	// Members
	// ############################
	public StringBuilder builder;

	// ############################
	// Functions
	// ############################
	public TextBuilder()
	{
		builder = new StringBuilder();
	}

	public TextBuilder(int capacity)
	{
		builder = new StringBuilder(capacity);
	}

	// ############################
	// Functions forwarded
	// ############################

	// Replicate StringBuilder interface
	public int Length
	{
		get { return builder.Length; }
		set { builder.Length = value; }
	}

	// ############################
	// Operators overload
	// ############################
	public static TextBuilder operator + (TextBuilder a, TextBuilder b)
	{
		// Every + and * appends to 'a' in place and returns that same instance, so the left
		// operand always changes. Appending a TextBuilder appends its current text.
		a.builder.Append(b);

		return a;	// 'a' already modified
	}

	public static TextBuilder operator + (TextBuilder a, string b)
	{
		a.builder.Append(b);

		return a;	// 'a' already modified
	}

	public static TextBuilder operator + (TextBuilder a, int b)
	{
		a.builder.Append(b);

		return a;   // 'a' already modified
	}

	public static TextBuilder operator + (TextBuilder a, char b)
	{
		a.builder.Append(b);

		return a;   // 'a' already modified
	}

	/// <summary>
	/// Repeats the content to b copies in all: "ab" * 3 gives "ababab". b of 1 or less leaves it
	/// unchanged. Capacity is grown once, up front.
	/// </summary>
	public static TextBuilder operator * (TextBuilder a, int b)
	{
		if (a.builder.Capacity < a.Length * b)
		{
			a.builder.Capacity = a.Length * b;
		}

		// Snapshot taken before appending, so each copy is the original text and not the growing
		// one.
		string basek = a.ToString();
		for (int i = 0; i < b - 1; ++i)
		{
			a.builder.Append(basek);
		}

		return a;
	}

	// ############################
	// ToString
	// ############################
	public override string ToString()
	{
		return builder.ToString();
	}
};
