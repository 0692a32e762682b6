using System.Collections.Generic;

/// <summary>
/// Arrays kept for reuse, by length: a freed array is handed out again to the next request of the
/// same length, so callers always get exactly the length they ask for. Main thread only.
/// </summary>
public class ArrayPool<T>
{
    private Dictionary<int, Stack<T[]>> m_freeArrays = new Dictionary<int, Stack<T[]>>();

    public T[] GetOrCreateArray(int length)
    {
        Stack<T[]> arrays;
        if (m_freeArrays.TryGetValue(length, out arrays) && arrays.Count > 0)
        {
            // Cleared, so that a reused array reads as a new one.
            T[] array = arrays.Pop();
            System.Array.Clear(array, 0, array.Length);
            return array;
        }
        return new T[length];
    }

    /// <summary>
    /// A null array is ignored, so callers can free a buffer they never got.
    /// </summary>
    public void FreeArray(T[] array)
    {
        if (array == null)
        {
            return;
        }

        Stack<T[]> arrays;
        if (!m_freeArrays.TryGetValue(array.Length, out arrays))
        {
            arrays = new Stack<T[]>();
            m_freeArrays[array.Length] = arrays;
        }
        if (!arrays.Contains(array))
        {
            arrays.Push(array);
        }
    }
}
