// Stand-in for the engine: NativeArray is a plain managed array; jobs run at once on the calling thread.
using System;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
    }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        private T[] m_array;

        public NativeArray(int length, Allocator allocator)
        {
            m_array = new T[length];
        }

        internal NativeArray(T[] array, Allocator allocator)
        {
            m_array = array;
        }

        public T this[int index]
        {
            get => m_array[index];
            set => m_array[index] = value;
        }

        public int Length => m_array?.Length ?? 0;

        public bool IsCreated => m_array != null;

        public void CopyTo(T[] array) => Array.Copy(m_array, array, m_array.Length);

        public void Dispose()
        {
            m_array = null;
        }
    }
}

namespace Unity.Jobs
{
    /// <summary>Jobs in the stand-in have finished by the time they are scheduled.</summary>
    public struct JobHandle
    {
        public bool IsCompleted => true;

        public void Complete()
        {
        }

        public static void ScheduleBatchedJobs()
        {
        }
    }
}
