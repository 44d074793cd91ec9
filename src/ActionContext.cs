/// <summary>
/// Registry of the objects bound to ini entries (MenuItem.ActionContext for the accessors, MenuItem.ContextBackup
/// for the nodes), newest first, so that they can be bound again when the ini file changes.
/// </summary>
public class ActionContext
{
	public ActionContext Next;
	public object Target;

	/// <summary>
	/// Registers the target at the head of the list.
	/// </summary>
	public ActionContext(ref ActionContext head, object target)
	{
		Target = target;
		Next = head;
		head = this;
	}

	/// <summary>
	/// Unlinks the whole list from here, letting go of every target.
	/// </summary>
	public void Clear()
	{
		ActionContext context = this;
		while (context != null)
		{
			ActionContext next = context.Next;
			context.Target = null;
			context.Next = null;
			context = next;
		}
	}
}
