/*
 * Lists a transform's direct children or, with deep search, all of its descendants through a
 * pooled stack. Each popped transform yields its children in index order and pushes them, so if
 * root has children A and B, A has A1 and B has B1, the order is A, B, B1, A1.
 */
using System.Collections.Generic;
using UnityEngine;
using aux;

public static class TransformExtensions
{
    public static IEnumerable<Transform> GetChildren(this Transform parent, bool deepSearch)
    {
        if (deepSearch)
        {
            // The pooled stack goes back to the pool when enumeration ends or the enumerator is
            // disposed early.
            using var pool = ObjectPool<Stack<Transform>>.Get(out var parentStack);
            parentStack.Push(parent);
            while (parentStack.Count != 0)
            {
                var transform = parentStack.Pop();

                for (int i = 0; i < transform.childCount; ++i)
                {
                    var t = transform.GetChild(i);
                    yield return t;
                    parentStack.Push(t);
                }
            }
        }
        else
        {
            for (var i = 0; i < parent.childCount; i++)
            {
                yield return parent.GetChild(i);
            }
        }
    }
}
