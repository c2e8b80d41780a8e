// Part of the Godot engine stand-in for CyvaNia (not the real engine).
using System.Collections;

namespace Godot.Collections;

/// <summary>An insertion-ordered Variant→Variant map.</summary>
public sealed class Dictionary : IDictionary<Variant, Variant>
{
    private readonly List<Variant> _keys = new();
    private readonly System.Collections.Generic.Dictionary<Variant, Variant> _map = new();

    public Variant this[Variant key]
    {
        get => _map.TryGetValue(key, out var v) ? v : throw new KeyNotFoundException($"The given key '{key}' was not present in the dictionary.");
        set
        {
            if (!_map.ContainsKey(key)) _keys.Add(key);
            _map[key] = value;
        }
    }

    public ICollection<Variant> Keys => _keys.ToList();
    public ICollection<Variant> Values => _keys.Select(k => _map[k]).ToList();
    public int Count => _keys.Count;
    public bool IsReadOnly => false;

    public void Add(Variant key, Variant value)
    {
        _map.Add(key, value);
        _keys.Add(key);
    }

    public bool ContainsKey(Variant key) => _map.ContainsKey(key);

    public bool Remove(Variant key) => _map.Remove(key) && _keys.Remove(key);

    public bool TryGetValue(Variant key, out Variant value) => _map.TryGetValue(key, out value);

    public void Clear() { _keys.Clear(); _map.Clear(); }

    void ICollection<KeyValuePair<Variant, Variant>>.Add(KeyValuePair<Variant, Variant> item) => Add(item.Key, item.Value);
    bool ICollection<KeyValuePair<Variant, Variant>>.Contains(KeyValuePair<Variant, Variant> item) => _map.TryGetValue(item.Key, out var v) && v == item.Value;
    void ICollection<KeyValuePair<Variant, Variant>>.CopyTo(KeyValuePair<Variant, Variant>[] array, int index) => this.ToList().CopyTo(array, index);
    bool ICollection<KeyValuePair<Variant, Variant>>.Remove(KeyValuePair<Variant, Variant> item) => Remove(item.Key);

    public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator()
    {
        foreach (var k in _keys.ToList()) yield return new(k, _map[k]);
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public override string ToString()
        => Count == 0 ? "{ }" : "{ " + string.Join(", ", this.Select(kv => $"{Quote(kv.Key)}: {Quote(kv.Value)}")) + " }";

    internal static string Quote(Variant v) => v.VariantType == Variant.Type.String ? $"\"{v}\"" : v.ToString();
}

/// <summary>A list of Variants.</summary>
public sealed class Array : IList<Variant>
{
    private readonly List<Variant> _items = new();

    public Array() { }

    public Array(IEnumerable<Variant> items) => _items.AddRange(items);

    public Variant this[int index] { get => _items[index]; set => _items[index] = value; }

    public int Count => _items.Count;
    public bool IsReadOnly => false;

    public void Add(Variant item) => _items.Add(item);
    public void Clear() => _items.Clear();
    public bool Contains(Variant item) => _items.Contains(item);
    public void CopyTo(Variant[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
    public int IndexOf(Variant item) => _items.IndexOf(item);
    public void Insert(int index, Variant item) => _items.Insert(index, item);
    public bool Remove(Variant item) => _items.Remove(item);
    public void RemoveAt(int index) => _items.RemoveAt(index);

    public Error Resize(int newSize)
    {
        if (newSize < _items.Count) _items.RemoveRange(newSize, _items.Count - newSize);
        while (_items.Count < newSize) _items.Add(default);
        return Error.Ok;
    }

    public IEnumerator<Variant> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public override string ToString() => "[" + string.Join(", ", _items.Select(Dictionary.Quote)) + "]";
}

/// <summary>A typed array.</summary>
public sealed class Array<T> : IList<T>
{
    private readonly List<T> _items;

    public Array() => _items = new();

    public Array(IEnumerable<T> items) => _items = new(items);

    public T this[int index] { get => _items[index]; set => _items[index] = value; }

    public int Count => _items.Count;
    public bool IsReadOnly => false;

    public void Add(T item) => _items.Add(item);
    public void Clear() => _items.Clear();
    public bool Contains(T item) => _items.Contains(item);
    public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
    public int IndexOf(T item) => _items.IndexOf(item);
    public void Insert(int index, T item) => _items.Insert(index, item);
    public bool Remove(T item) => _items.Remove(item);
    public void RemoveAt(int index) => _items.RemoveAt(index);

    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Converting copies every element into a new untyped Array, so later changes to either side do
    /// not show in the other; Godot's conversion instead hands back the same underlying array.
    /// </summary>
    public static implicit operator Array(Array<T> a) => new(a.Select(x => Variant.From(x)));
}
