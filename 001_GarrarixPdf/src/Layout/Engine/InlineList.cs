namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// A list that keeps its first item in a field and the rest in an array that
/// doubles when full. A node usually holds one child, which then needs nothing
/// on the heap.
/// </summary>
internal struct InlineList<T>
{
	private T _first;
	private T[]? _rest;

	public int Count { get; private set; }

	public void Add(T item)
	{
		if (Count == 0)
		{
			_first = item;
		}
		else
		{
			if (_rest == null)
			{
				_rest = new T[4];
			}
			// _rest holds every item after the first, so it is full when Count - 1 equals its
			// length. For example, the sixth item grows it from 4 to 8.
			if (Count - 1 == _rest.Length)
			{
				System.Array.Resize(ref _rest, _rest.Length * 2);
			}
			_rest[Count - 1] = item;
		}
		Count++;
	}

	public void RemoveLast()
	{
		if (Count == 0)
		{
			throw new System.InvalidOperationException("The list is empty.");
		}
		Count--;
		if (Count == 0)
		{
			// Cleared so the list keeps no reference to a removed item.
			_first = default!;
		}
		else
		{
			_rest![Count - 1] = default!;
		}
	}

	/// <summary>
	/// The uint cast rejects negative indexes with the same comparison.
	/// </summary>
	public readonly T this[int index]
		=> (uint)index >= (uint)Count ? throw new System.ArgumentOutOfRangeException(nameof(index))
			: index == 0 ? _first : _rest![index - 1];
}
