// Stand-in for Unity.Collections (NativeArray, Allocator, job-safety attributes) and Unity.Jobs (IJob,
// IJobParallelFor, JobHandle), which ship in the engine's core module: arrays are managed arrays and
// scheduled jobs run at once on the calling thread.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent, AudioKernel }
    public enum NativeArrayOptions { UninitializedMemory, ClearMemory }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)] public sealed class ReadOnlyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)] public sealed class WriteOnlyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class DeallocateOnJobCompletionAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class NativeDisableParallelForRestrictionAttribute : Attribute { }
    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        T[] m_Array;
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory) { m_Array = new T[length]; }
        public NativeArray(T[] array, Allocator allocator) { m_Array = (T[])array.Clone(); }
        public NativeArray(NativeArray<T> array, Allocator allocator) { m_Array = (T[])array.m_Array.Clone(); }
        public int Length => m_Array?.Length ?? 0;
        public bool IsCreated => m_Array != null;
        public T this[int index] { get => m_Array[index]; set => m_Array[index] = value; }
        public void Dispose() { m_Array = null; }
        public T[] ToArray() => (T[])m_Array.Clone();
        public void CopyFrom(T[] array) => Array.Copy(array, m_Array, Math.Min(array.Length, m_Array.Length));
        public void CopyFrom(NativeArray<T> array) => CopyFrom(array.m_Array);
        public void CopyTo(T[] array) => Array.Copy(m_Array, array, Math.Min(array.Length, m_Array.Length));
        public void CopyTo(NativeArray<T> array) => CopyTo(array.m_Array);
        public NativeArray<U> Reinterpret<U>(int expectedTypeSize) where U : struct => new NativeArray<U>(Length * expectedTypeSize / System.Runtime.InteropServices.Marshal.SizeOf(typeof(U)), Allocator.None);
        public NativeArray<T> GetSubArray(int start, int length) { var r = new NativeArray<T>(length, Allocator.None); Array.Copy(m_Array, start, r.m_Array, 0, length); return r; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)m_Array).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public static void Copy(T[] src, NativeArray<T> dst) => dst.CopyFrom(src);
        public static void Copy(NativeArray<T> src, T[] dst) => src.CopyTo(dst);
        public static void Copy(NativeArray<T> src, NativeArray<T> dst) => dst.CopyFrom(src);
        public static void Copy(T[] src, int srcIndex, NativeArray<T> dst, int dstIndex, int length) => Array.Copy(src, srcIndex, dst.m_Array, dstIndex, length);
    }
}

namespace Unity.Jobs
{
    public struct JobHandle
    {
        public bool IsCompleted => true;
        public void Complete() { }
        public static void CompleteAll(ref JobHandle job0, ref JobHandle job1) { }
        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1) => default;
        public static void ScheduleBatchedJobs() { }
    }
    public interface IJob { void Execute(); }
    public interface IJobParallelFor { void Execute(int index); }
    public static class IJobExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, JobHandle dependsOn = default) where T : struct, IJob { jobData.Execute(); return default; }
        public static void Run<T>(this T jobData) where T : struct, IJob => jobData.Execute();
    }
    public static class IJobParallelForExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default) where T : struct, IJobParallelFor { for (int i = 0; i < arrayLength; i++) jobData.Execute(i); return default; }
        public static void Run<T>(this T jobData, int arrayLength) where T : struct, IJobParallelFor { for (int i = 0; i < arrayLength; i++) jobData.Execute(i); }
    }
}

// Stand-in for Unity.Profiling's ProfilerMarker: names a profiled code section; nothing is recorded.
namespace Unity.Profiling
{
    public readonly struct ProfilerMarker
    {
        public readonly string name;
        public ProfilerMarker(string name) { this.name = name; }
        public void Begin() { }
        public void End() { }
        public AutoScope Auto() => new AutoScope(this);
        public readonly struct AutoScope : System.IDisposable
        {
            private readonly ProfilerMarker marker;
            public AutoScope(ProfilerMarker marker) { this.marker = marker; marker.Begin(); }
            public void Dispose() => marker.End();
        }
    }
}
