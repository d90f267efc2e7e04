/*
 * Builds a flat square grid mesh and animates it on the GPU, where a compute kernel displaces and
 * colours each vertex from a table of orbit frames. The results are copied back into the mesh
 * asynchronously. Initialize must run first: it builds the mesh and uploads vertices, the orbit
 * table and colours into three compute buffers. UpdateWaveMesh then sets time parameters,
 * dispatches the kernel and requests readbacks each call. The vertices and colors arrays are both
 * upload source and readback target, and OnDestroy releases the buffers.
 */
using UnityEngine;
using System.Collections.Generic;

[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class GravityWaveGrid : MonoBehaviour
{
    [Header("Grid Settings")]
    public int resolution = 200; // 網格解析度 (200x200)
    public float gridSize = 1000f; // 網格總大小

    [Header("Compute Shader")]
    public ComputeShader waveCompute;
    
    private Mesh mesh;
    private Vector3[] vertices;
    private Color[] colors;
    private int vertexCount;
    
    private ComputeBuffer vertexBuffer;
    private ComputeBuffer orbitDataBuffer;
    private ComputeBuffer colorBuffer;
    private int kernelIndex;
    
    // --- 記憶體資料大小宣告 (和 Shader / OrbitCalculator 結構對齊) ---
    private const int FrameDataStride = 36; // OrbitCalculator.FrameData (2x Vector3 + 3x float = 12*2 + 4*3 = 36)
    private const int Vector3Stride = 12;
    private const int ColorStride = 16;

    private bool isVertexReading = false;
    private bool isColorReading = false;

    // ----------------------------
    // 維度建構 (外部傳入軌跡表)
    // ----------------------------
    public void Initialize(List<OrbitCalculator.FrameData> orbitData)
    {
        InitializeMesh();
        SetupCompute(orbitData);
    }

    private void InitializeMesh()
    {
        mesh = new Mesh();
        // 32-bit indices let resolution go past 256, where the vertex count would exceed the
        // 65,535 reach of 16-bit indices; the default 200 gives 40,000 vertices.
        mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        
        vertexCount = resolution * resolution;
        vertices = new Vector3[vertexCount];
        colors = new Color[vertexCount];
        Vector2[] uvs = new Vector2[vertexCount];

        // 三角形索引 (交錯切分，消除對角線伸展痕跡)
        int[] triangles = new int[(resolution - 1) * (resolution - 1) * 6];

        // Resolution must be at least 2 because the step divides by resolution - 1. With the
        // defaults each cell is 1000 / 199 ≈ 5.03 units, and the grid spans -500 to 500 on X and Z
        // around the object.
        float step = gridSize / (resolution - 1);
        float halfSize = gridSize / 2f;

        int vIndex = 0;
        for (int z = 0; z < resolution; z++)
        {
            for (int x = 0; x < resolution; x++)
            {
                vertices[vIndex] = new Vector3(x * step - halfSize, 0f, z * step - halfSize);
                uvs[vIndex] = new Vector2((float)x / (resolution - 1), (float)z / (resolution - 1));
                colors[vIndex] = Color.black; // 時空網格預設為純黑色
                vIndex++;
            }
        }

        int tIndex = 0;
        for (int z = 0; z < resolution - 1; z++)
        {
            for (int x = 0; x < resolution - 1; x++)
            {
                // Vertices are stored row by row along X, so the neighbour one row further in Z is
                // resolution indices ahead.
                int v00 = z * resolution + x;
                int v10 = v00 + 1;
                int v01 = v00 + resolution;
                int v11 = v01 + 1;

                // 交錯式三角形切分法 (Alternating split to avoid diagonal bias)
                if ((x + z) % 2 == 0)
                {
                    // Even cells cut along the v10–v01 diagonal and odd cells along v00–v11,
                    // giving a checkerboard of diagonals; every triangle keeps the same winding,
                    // so all faces point the same way.
                    triangles[tIndex++] = v00;
                    triangles[tIndex++] = v01;
                    triangles[tIndex++] = v10;
                    triangles[tIndex++] = v10;
                    triangles[tIndex++] = v01;
                    triangles[tIndex++] = v11;
                }
                else
                {
                    triangles[tIndex++] = v00;
                    triangles[tIndex++] = v11;
                    triangles[tIndex++] = v10;
                    triangles[tIndex++] = v00;
                    triangles[tIndex++] = v01;
                    triangles[tIndex++] = v11;
                }
            }
        }

        mesh.vertices = vertices;
        mesh.uv = uvs;
        mesh.triangles = triangles;
        mesh.colors = colors;
        mesh.RecalculateNormals();

        GetComponent<MeshFilter>().mesh = mesh;
    }

    private void SetupCompute(List<OrbitCalculator.FrameData> orbitData)
    {
        kernelIndex = waveCompute.FindKernel("UpdateWave");

        // 主網格頂點 Buffer
        if (vertexBuffer != null) vertexBuffer.Release();
        // Each stride must match the element layout the kernel reads, or every element after the
        // first is misaligned. Buffers from an earlier Initialize are released before replacement,
        // so repeated calls free the old GPU memory.
        vertexBuffer = new ComputeBuffer(vertexCount, Vector3Stride);
        vertexBuffer.SetData(vertices);

        // 軌跡記錄表 Buffer (FrameData 共 36 bytes)
        if (orbitDataBuffer != null) orbitDataBuffer.Release();
        orbitDataBuffer = new ComputeBuffer(orbitData.Count, FrameDataStride);
        // The orbit table is copied to the GPU once; later edits to the list take effect only
        // through another Initialize.
        orbitDataBuffer.SetData(orbitData.ToArray());

        // 色彩緩衝區 Buffer (Color 寬度 16 bytes)
        if (colorBuffer != null) colorBuffer.Release();
        colorBuffer = new ComputeBuffer(vertexCount, ColorStride);
        colorBuffer.SetData(colors);

        // 將 Buffer 綁定至 Shader
        SetBuffersToShader();

        waveCompute.SetInt("vertexCount", vertexCount);
        waveCompute.SetInt("dataCount", orbitData.Count);
    }
    
    private void SetBuffersToShader()
    {
        if (waveCompute == null || vertexBuffer == null || orbitDataBuffer == null || colorBuffer == null) return;
        
        waveCompute.SetBuffer(kernelIndex, "vertices", vertexBuffer);
        waveCompute.SetBuffer(kernelIndex, "orbitData", orbitDataBuffer);
        waveCompute.SetBuffer(kernelIndex, "colors", colorBuffer);
    }

    public void UpdateWaveMesh(float currentTime, float waveSpeed, float startTime, float timeStep, bool isPreload)
    {
        // Before Initialize the buffers are null, so the whole update is skipped.
        if (waveCompute == null || vertexBuffer == null || orbitDataBuffer == null || colorBuffer == null) return;

        // 每幀重新綁定 Buffer
        SetBuffersToShader();

        // 傳遞更新變數
        waveCompute.SetFloat("currentTime", currentTime);
        waveCompute.SetFloat("waveSpeed", waveSpeed);
        waveCompute.SetFloat("startTime", startTime);
        waveCompute.SetFloat("timeStep", timeStep);
        waveCompute.SetInt("preload", isPreload ? 1 : 0);

        // 分派執行緒組 (Dispatch) -> (200 * 200) / 256 = 157 組
        int threadGroups = Mathf.CeilToInt(vertexCount / 256f);
        waveCompute.Dispatch(kernelIndex, threadGroups, 1, 1);

        // 非同步讀取 GPU 資料回傳 CPU 以更新 Unity Mesh
        if (!isVertexReading)
        {
            isVertexReading = true;
            UnityEngine.Rendering.AsyncGPUReadback.Request(vertexBuffer, (req) =>
            {
                // The flag is cleared before the error check, so a failed request is simply
                // retried on the next call.
                isVertexReading = false;
                if (!req.hasError && mesh != null)
                {
                    req.GetData<Vector3>().CopyTo(vertices);
                    mesh.vertices = vertices;
                    // Normals are rebuilt here because only vertex positions change shape; the
                    // colour readback below needs no recalculation.
                    mesh.RecalculateNormals();
                }
            });
        }

        if (!isColorReading)
        {
            isColorReading = true;
            UnityEngine.Rendering.AsyncGPUReadback.Request(colorBuffer, (req) =>
            {
                isColorReading = false;
                if (!req.hasError && mesh != null)
                {
                    req.GetData<Color>().CopyTo(colors);
                    mesh.colors = colors;
                }
            });
        }
    }

    void OnDestroy()
    {
        // Each buffer may still be null if Initialize never ran.
        if (vertexBuffer != null) vertexBuffer.Release();
        if (orbitDataBuffer != null) orbitDataBuffer.Release();
        if (colorBuffer != null) colorBuffer.Release();
    }
}
