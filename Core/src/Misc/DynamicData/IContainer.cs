namespace Core.Misc.DynamicData
{
	/// <summary>
	/// A parent that holds its children in a list; a child leaves it through Remove when disposed.
	/// </summary>
	public interface IContainer
	{
		void Remove(object value);
	}
}
