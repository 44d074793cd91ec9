/// <summary>
/// How a query parameter is written: an int in hex, an int in decimal, or an escaped string (the order of
/// NetworkSession.queryFormats).
/// </summary>
public enum ParamMode
{
	Hex = 0,
	Decimal = 1,
	String = 2,
}
