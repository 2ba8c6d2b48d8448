/*
 * Reuses instances of T. Spawn pops a returned instance, or creates a new one when the stack is
 * empty. Recycle pushes an element back without resetting it.
 */
using System.Collections.Generic;

#nullable enable
namespace ClashDetection
{
public class LObjectPool<T> where T : new()
{
    private Stack<T> stack = new Stack<T>();

    public T Spawn()
    {
        T item;
        if (stack.Count == 0)
        {
            item = new T();
        }
        else
        {
            item = stack.Pop();
        }

        return item;
    }

    public void Recycle(T element)
    {
        stack.Push(element);
    }
}
}
