namespace System.Collections.Generic;

public static class CollectionExtension
{
	/// <summary>
	/// True for null and for a collection without items.
	/// </summary>
	public static bool IsEmpty<T>(this ICollection<T> collection)
	{
		return collection == null || collection.Count == 0;
	}
}
