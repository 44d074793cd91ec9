/// <summary>
/// One name=value pair appended to a web request.
/// </summary>
public class QueryParam
{
	public string hcq;
	public int gki;
	public string String;
	public ParamMode Mode;
}
