// Stand-in for Unity: meshes, renderers, materials and the GPU. Nothing is drawn or dispatched;
// each object keeps what is set on it, and a readback hands back a buffer's contents at once.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public class Mesh : Object
    {
        private Vector3[] vertexArray = new Vector3[0];
        private Vector2[] uvArray = new Vector2[0];
        private int[] triangleArray = new int[0];
        private Color[] colorArray = new Color[0];

        public Rendering.IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get => (Vector3[])vertexArray.Clone(); set => vertexArray = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvArray.Clone(); set => uvArray = (Vector2[])value.Clone(); }
        public int[] triangles { get => (int[])triangleArray.Clone(); set => triangleArray = (int[])value.Clone(); }
        public Color[] colors { get => (Color[])colorArray.Clone(); set => colorArray = (Color[])value.Clone(); }
        /// <summary>
        /// Both of these are empty here, so no normals or bounds exist. Unity computes them from
        /// the vertices.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateBounds() { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// This returns the shared mesh itself, so any edit reaches every filter holding that mesh.
        /// Unity's mesh getter instead makes the filter its own copy on first access.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];

        public int positionCount
        {
            get => points.Length;
            set => Array.Resize(ref points, value);
        }

        /// <summary>Points past positionCount are ignored, as in Unity.</summary>
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, points, Math.Min(positions.Length, points.Length));
        public Vector3 GetPosition(int index) => points[index];
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Vector4> values = new Dictionary<string, Vector4>();

        public void SetFloat(string name, float value) => values[name] = new Vector4(value, 0f, 0f, 0f);
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public float GetFloat(string name) => values.TryGetValue(name, out Vector4 v) ? v.x : 0f;
        public Vector4 GetVector(string name) => values.TryGetValue(name, out Vector4 v) ? v : default;
    }

    public class ComputeShader : Object
    {
        private readonly List<string> kernels = new List<string>();

        /// <summary>What was set on the shader by name: floats, ints, vectors and buffers.</summary>
        public readonly Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>Made from a .compute file's text; its kernels are those its #pragma kernel lines name.</summary>
        public ComputeShader(string source)
        {
            foreach (Match m in Regex.Matches(source, @"^\s*#pragma\s+kernel\s+(\w+)", RegexOptions.Multiline))
            {
                kernels.Add(m.Groups[1].Value);
            }
        }

        public int FindKernel(string name)
        {
            int index = kernels.IndexOf(name);
            if (index < 0) throw new ArgumentException($"Kernel '{name}' not found.");
            return index;
        }

        /// <summary>
        /// The kernel index is ignored, so one name holds one buffer across all kernels. Unity
        /// binds buffers per kernel.
        /// </summary>
        public void SetBuffer(int kernelIndex, string name, ComputeBuffer buffer) => values[name] = buffer;
        public void SetInt(string name, int value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetVector(string name, Vector4 value) => values[name] = value;
        /// <summary>
        /// Nothing runs here, so buffers keep whatever SetData wrote and a readback returns exactly
        /// that. Unity runs the kernel on the GPU.
        /// </summary>
        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) { }
    }

    public class ComputeBuffer
    {
        internal readonly byte[] data;

        public ComputeBuffer(int count, int stride)
        {
            if (count <= 0 || stride <= 0) throw new ArgumentException("ComputeBuffer count and stride must be positive.");
            data = new byte[count * stride];
        }

        public void SetData<T>(T[] values) where T : struct
        {
            Span<byte> bytes = MemoryMarshal.AsBytes(values.AsSpan());
            bytes.Slice(0, Math.Min(bytes.Length, data.Length)).CopyTo(data);
        }

        public void Release() { }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }

    public struct AsyncGPUReadbackRequest
    {
        internal ComputeBuffer buffer;
        public bool hasError => false;
        public Unity.Collections.NativeArray<T> GetData<T>() where T : struct =>
            new Unity.Collections.NativeArray<T>(MemoryMarshal.Cast<byte, T>(buffer.data).ToArray());
    }

    public static class AsyncGPUReadback
    {
        /// <summary>Calls back at once with the buffer's contents.</summary>
        public static AsyncGPUReadbackRequest Request(ComputeBuffer src, Action<AsyncGPUReadbackRequest> callback)
        {
            var request = new AsyncGPUReadbackRequest { buffer = src };
            callback?.Invoke(request);
            return request;
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public abstract class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; private set; } = true;
        public void SetActive(bool active) => isActive = active;
    }

    /// <summary>Draws passMaterial over the camera image.</summary>
    public class FullScreenPassRendererFeature : ScriptableRendererFeature
    {
        public Material passMaterial;
    }
}

namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        private readonly T[] items;
        public NativeArray(T[] items) { this.items = items; }
        public void CopyTo(T[] array) => Array.Copy(items, array, items.Length);
    }
}
