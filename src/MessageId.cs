/// <summary>
/// How a session message is delivered; the values are the network library's delivery methods (unreliable,
/// sequenced, reliable and ordered).
/// </summary>
public enum MessageId : byte
{
	Unreliable = 4,
	Sequenced = 1,
	ReliableOrdered = 2,
}
