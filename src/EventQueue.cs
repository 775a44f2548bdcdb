using System.Collections.Generic;

/// <summary>
/// A first-in, first-out queue that several threads may use.
/// </summary>
public sealed class EventQueue<T>
{
    private readonly Queue<T> items = new Queue<T>();

    public void Enqueue(T item)
    {
        lock (items)
        {
            items.Enqueue(item);
        }
    }

    public int Size()
    {
        lock (items)
        {
            return items.Count;
        }
    }

    /// <summary>
    /// Takes the oldest item; false if there is none.
    /// </summary>
    public bool TryDequeueInto(ref T item)
    {
        lock (items)
        {
            if (items.Count == 0)
            {
                return false;
            }
            item = items.Dequeue();
            return true;
        }
    }
}
