/*
 * Extension that enqueues every element of a sequence in enumeration order.
 */
namespace Core;

public static class QueueExt
{
	public static void EnqueueAll<T>(this Queue<T> queue, IEnumerable<T> en)
	{
		foreach (var item in en)
			queue.Enqueue(item);
	}
}
