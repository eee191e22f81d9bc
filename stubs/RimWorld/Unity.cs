/*
 * Stand-in for the Unity engine types that the mod uses: plain values, no engine behind them.
 */
namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static readonly Color white = new Color(1f, 1f, 1f, 1f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => a > b ? a : b;
        public static int CeilToInt(float f) => (int)System.Math.Ceiling(f);
    }
}

namespace Unity.Collections
{
    public enum Allocator { Persistent }

    /// <summary>A managed array standing in for Unity's native one.</summary>
    public struct NativeArray<T>
    {
        private T[] items;
        public NativeArray(int length, Allocator allocator) { items = new T[length]; }
        public bool IsCreated => items != null;
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Dispose() { items = null; }
    }
}
