/// <summary>
/// One name=value pair appended to a web request.
/// </summary>
public class QueryParam
{
	public string Name;
	public int Int;
	public string String;
	public ParamMode Mode;
}
