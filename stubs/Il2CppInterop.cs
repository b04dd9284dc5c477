// Stand-in for Il2CppInterop's array of value types: a managed array behind the same members.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> where T : unmanaged
    {
        private readonly T[] _items;
        public Il2CppStructArray(long size) { _items = new T[size]; }

        public T this[int i]
        {
            get => _items[i];
            set => _items[i] = value;
        }
    }
}
