// Stand-in for Unity.Collections' NativeArray: a view over managed memory.
namespace Unity.Collections;

public struct NativeArray<T> where T : struct
{
    private readonly T[] items;

    internal NativeArray(T[] items) => this.items = items;

    public void CopyTo(T[] array) => items.CopyTo(array, 0);
}
