/// <summary>
/// How a query parameter is written: an int in hex, an int in decimal, or an escaped string (the order of
/// NetworkSession.queryFormats).
/// </summary>
public enum ParamMode
{
	idj = 0,
	idk = 1,
	idl = 2,
}
