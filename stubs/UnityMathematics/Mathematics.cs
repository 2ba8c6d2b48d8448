// Stand-in for the Unity.Mathematics package (float3, float4, int2, math) and Unity.Burst (BurstCompile):
// component-wise arithmetic computed for real; Burst compilation is not done (the attribute only marks).
using System;

namespace Unity.Mathematics
{
    public struct float3
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float3(float v) { x = y = z = v; }
        public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator *(float3 a, float3 b) => new float3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float3 operator /(float3 a, float3 b) => new float3(a.x / b.x, a.y / b.y, a.z / b.z);
        public static float3 operator -(float3 a) => new float3(-a.x, -a.y, -a.z);
        public static float3 operator *(float3 a, float b) => new float3(a.x * b, a.y * b, a.z * b);
        public static float3 operator *(float b, float3 a) => a * b;
        public static float3 operator /(float3 a, float b) => new float3(a.x / b, a.y / b, a.z / b);
        public static float3 operator +(float3 a, float b) => new float3(a.x + b, a.y + b, a.z + b);
        public static float3 operator -(float3 a, float b) => new float3(a.x - b, a.y - b, a.z - b);
        public static implicit operator float3(float v) => new float3(v);
        public static implicit operator float3(UnityEngine.Vector3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator UnityEngine.Vector3(float3 v) => new UnityEngine.Vector3(v.x, v.y, v.z);
        public float2 xy => new float2(x, y);
        public override string ToString() => $"float3({x}f, {y}f, {z}f)";
    }
    public struct float2
    {
        public float x, y;
        public float2(float x, float y) { this.x = x; this.y = y; }
        public static float2 operator +(float2 a, float2 b) => new float2(a.x + b.x, a.y + b.y);
        public static float2 operator -(float2 a, float2 b) => new float2(a.x - b.x, a.y - b.y);
        public static float2 operator *(float2 a, float b) => new float2(a.x * b, a.y * b);
        public static float2 operator *(float2 a, float2 b) => new float2(a.x * b.x, a.y * b.y);
    }
    public struct float4
    {
        public float x, y, z, w;
        public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public float4(float3 xyz, float w) { x = xyz.x; y = xyz.y; z = xyz.z; this.w = w; }
        public float4(float v) { x = y = z = w = v; }
        public float3 xyz { get => new float3(x, y, z); set { x = value.x; y = value.y; z = value.z; } }
        public static float4 operator +(float4 a, float4 b) => new float4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        public static float4 operator -(float4 a, float4 b) => new float4(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);
        public static float4 operator *(float4 a, float4 b) => new float4(a.x * b.x, a.y * b.y, a.z * b.z, a.w * b.w);
        public static float4 operator *(float4 a, float b) => new float4(a.x * b, a.y * b, a.z * b, a.w * b);
        public static float4 operator *(float b, float4 a) => a * b;
        public static float4 operator /(float4 a, float b) => new float4(a.x / b, a.y / b, a.z / b, a.w / b);
        public static float4 operator +(float4 a, float b) => new float4(a.x + b, a.y + b, a.z + b, a.w + b);
        public static float4 operator -(float4 a, float b) => new float4(a.x - b, a.y - b, a.z - b, a.w - b);
        public static implicit operator float4(float v) => new float4(v);
        public static implicit operator float4(UnityEngine.Color c) => new float4(c.r, c.g, c.b, c.a);
        public static implicit operator float4(UnityEngine.Vector4 v) => new float4(v.x, v.y, v.z, v.w);
        public static implicit operator UnityEngine.Vector4(float4 v) => new UnityEngine.Vector4(v.x, v.y, v.z, v.w);
        public override string ToString() => $"float4({x}f, {y}f, {z}f, {w}f)";
    }
    public struct int2
    {
        public int x, y;
        public int2(int x, int y) { this.x = x; this.y = y; }
        public static int2 operator +(int2 a, int2 b) => new int2(a.x + b.x, a.y + b.y);
        public static int2 operator -(int2 a, int2 b) => new int2(a.x - b.x, a.y - b.y);
        public static int2 operator *(int2 a, int b) => new int2(a.x * b, a.y * b);
    }
    public static class math
    {
        public const float PI = 3.14159274f;
        public static float3 float3(float x, float y, float z) => new float3(x, y, z);
        public static float4 float4(float x, float y, float z, float w) => new float4(x, y, z, w);
        public static int2 int2(int x, int y) => new int2(x, y);
        public static float abs(float x) => Math.Abs(x);
        public static int abs(int x) => Math.Abs(x);
        public static float3 abs(float3 v) => new float3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
        public static float max(float a, float b) => Math.Max(a, b);
        public static float min(float a, float b) => Math.Min(a, b);
        public static int max(int a, int b) => Math.Max(a, b);
        public static int min(int a, int b) => Math.Min(a, b);
        public static float4 max(float4 a, float4 b) => new float4(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z), Math.Max(a.w, b.w));
        public static float4 min(float4 a, float4 b) => new float4(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z), Math.Min(a.w, b.w));
        public static float3 max(float3 a, float3 b) => new float3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static float3 min(float3 a, float3 b) => new float3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static float clamp(float x, float a, float b) => Math.Max(a, Math.Min(b, x));
        public static float saturate(float x) => clamp(x, 0f, 1f);
        public static float4 saturate(float4 v) => new float4(saturate(v.x), saturate(v.y), saturate(v.z), saturate(v.w));
        public static float lerp(float a, float b, float t) => a + (b - a) * t;
        public static float3 lerp(float3 a, float3 b, float t) => a + (b - a) * t;
        public static float4 lerp(float4 a, float4 b, float t) => a + (b - a) * t;
        public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float dot(float4 a, float4 b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static float3 cross(float3 a, float3 b) => new float3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float length(float3 v) => (float)Math.Sqrt(dot(v, v));
        public static float lengthsq(float3 v) => dot(v, v);
        public static float distance(float3 a, float3 b) => length(a - b);
        public static float3 normalize(float3 v) => v / length(v);
        public static float sqrt(float x) => (float)Math.Sqrt(x);
        public static float rsqrt(float x) => 1f / (float)Math.Sqrt(x);
        public static float pow(float x, float y) => (float)Math.Pow(x, y);
        public static float exp(float x) => (float)Math.Exp(x);
        public static float log(float x) => (float)Math.Log(x);
        public static float sin(float x) => (float)Math.Sin(x);
        public static float cos(float x) => (float)Math.Cos(x);
        public static float tan(float x) => (float)Math.Tan(x);
        public static float asin(float x) => (float)Math.Asin(x);
        public static float acos(float x) => (float)Math.Acos(x);
        public static float atan(float x) => (float)Math.Atan(x);
        public static float atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float floor(float x) => (float)Math.Floor(x);
        public static float ceil(float x) => (float)Math.Ceiling(x);
        public static float round(float x) => (float)Math.Round(x);
        public static float frac(float x) => x - (float)Math.Floor(x);
        public static float sign(float x) => Math.Sign(x);
        public static float smoothstep(float a, float b, float x) { var t = saturate((x - a) / (b - a)); return t * t * (3f - 2f * t); }
        public static float radians(float x) => x * 0.0174532924f;
        public static float degrees(float x) => x * 57.29578f;
    }
}

namespace Unity.Burst
{
    public enum FloatPrecision { Standard, High, Medium, Low }
    public enum FloatMode { Default, Strict, Deterministic, Fast }
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public class BurstCompileAttribute : Attribute
    {
        public BurstCompileAttribute() { }
        public BurstCompileAttribute(FloatPrecision floatPrecision, FloatMode floatMode) { FloatPrecision = floatPrecision; FloatMode = floatMode; }
        public FloatPrecision FloatPrecision { get; set; }
        public FloatMode FloatMode { get; set; }
        public bool CompileSynchronously { get; set; }
        public bool Debug { get; set; }
        public bool DisableSafetyChecks { get; set; }
    }
    public static class BurstCompiler { public static bool IsEnabled => false; }
}
