/// <summary>
/// How a session message is delivered; the values are the network library's delivery methods (unreliable,
/// sequenced, reliable and ordered).
/// </summary>
public enum MessageId : byte
{
	idd = 4,
	idf = 1,
	idg = 2,
}
