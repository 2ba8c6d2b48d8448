/*
 * Keeps an ordered list and a string-keyed index side by side so that items can be looked up by
 * key through a dictionary. Subclasses supply the key through GetKey. Both collections have to be
 * changed through these methods to stay in step.
 */
using System.Collections.Generic;

public abstract class MappedList<T>
{
    public List<T> Items = new List<T>();
    private Dictionary<string, T> keyToElementMap = new Dictionary<string, T>();

    public void Add(T item)
    {
        Items.Add(item);
        // A second item with the same key replaces the dictionary entry, while Items keeps both.
        keyToElementMap[GetKey(item)] = item;
    }

    public void Insert(int index, T item)
    {
        Items.Insert(index, item);
        keyToElementMap[GetKey(item)] = item;
    }

    public void Remove(T item)
    {
        string key = this.GetKey(item);
        // An item whose key is not in the index is ignored, and Items is left untouched.
        if (!keyToElementMap.ContainsKey(key))
        {
            return;
        }

        Items.Remove(item);
        keyToElementMap.Remove(key);
    }

    public void RemoveAt(int index)
    {
        T elt = Items[index];
        Items.RemoveAt(index);
        keyToElementMap.Remove(GetKey(elt));
    }

    public T Find(string key)
    {
        // A null or empty key returns default(T) without a lookup, and an unknown key also yields
        // default(T).
        if (string.IsNullOrEmpty(key))
        {
            return default(T);
        }
        keyToElementMap.TryGetValue(key, out var result);
        return result;
    }

    public void Clear()
    {
        Items.Clear();
        keyToElementMap.Clear();
    }

    protected abstract string GetKey(T elt);
}
