/*
 * Reshapes a unit-sized mesh into a star or black-hole body, rebuilding every vertex from a fixed
 * copy of the original vertices so deformations never accumulate. Awake clones the mesh and stores
 * those base vertices. UpdateMorph applies a spherical or tidally stretched profile and pushes the
 * smaller body's vertices out of the opponent's sphere. UpdateRingdown applies a volume-preserving
 * wobble, and ResetMesh restores the base shape. All write into one scratch array, so they need
 * Awake to have run first.
 */
using UnityEngine;

[RequireComponent(typeof(MeshFilter))]
public class BHMorpher : MonoBehaviour
{
    private Mesh morphMesh;
    private Vector3[] baseVertices;
    private Vector3[] morphVertices;

    void Awake()
    {
        MeshFilter mf = GetComponent<MeshFilter>();
        // 建立獨立的 Mesh 實例以便修改頂點
        morphMesh = Instantiate(mf.sharedMesh);
        mf.mesh = morphMesh;
        
        // Every later update starts from these base vertices, so each frame's shape depends only
        // on that call's arguments.
        baseVertices = morphMesh.vertices;
        morphVertices = new Vector3[baseVertices.Length];
    }

    public void ResetMesh()
    {
        if (morphMesh != null && baseVertices != null)
        {
            morphMesh.vertices = baseVertices;
            morphMesh.RecalculateNormals();
            morphMesh.RecalculateBounds();
        }
    }

    public void UpdateMorph(float currentRadiusA, float currentRadiusB, float currentDist, 
                            float massA, float massB, float timeProgress, 
                            bool isBHNS, int targetID, float stretchStrength, float thinningFactor,
                            Vector3 opponentCenter, float opponentRadius)
    {
        // 當前自身的 (動態膨脹後的) 赤道半徑
        float currentRadius = (targetID == 0) ? currentRadiusA : currentRadiusB;
        
        // 判定 BHNS 子模式
        bool isInteractiveBH = isBHNS && ((targetID == 0 && currentRadiusA < currentRadiusB) || (targetID == 1 && currentRadiusB < currentRadiusA));
        // In BHNS mode the body with the smaller current radius takes the black-hole branch; with
        // equal radii both bodies take the neutron-star branch.
        bool isInteractiveNS = isBHNS && !isInteractiveBH;
        
        // 獲取當前物件的坐標轉換矩陣 (為了判定世界空間碰撞)
        Matrix4x4 localToWorld = transform.localToWorldMatrix;
        Matrix4x4 worldToLocal = transform.worldToLocalMatrix;

        for (int i = 0; i < baseVertices.Length; i++)
        {
            Vector3 v = baseVertices[i];
            float normalizedY = v.y + 0.5f; // 0.0 (後) 到 1.0 (前)
            // The profiles assume the mesh spans y from -0.5 to 0.5; clamping keeps heightFraction
            // within 0..1 for vertices outside that range.
            float heightFraction = Mathf.Clamp01(normalizedY);
            
            // 原始縱向座標 (R*2 直徑)
            float stretchedY = v.y * (currentRadius * 2f);

            // 最終 X 與 Z 半徑
            float finalRadiusXZ;
            float finalY;

            if (isInteractiveNS)
            {
                // ----------------------------------------
                // 模式 1：普通中子星
                // ----------------------------------------
                // 縱向保持原直徑
                finalY = stretchedY;

                // 中赤道 (Equator, v.y = 0) 沿 X/Z 兩軸的球面輪廓
                float equatorSqueeze = currentRadius * Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow(v.y * 2f, 2f)));
                // This follows a sphere of radius R: at v.y = 0.25 the radius is R·sqrt(0.75) ≈
                // 0.866R, and at the poles it is zero.
                finalRadiusXZ = equatorSqueeze;
            }
            else
            {
                // ----------------------------------------
                // 模式 2：糖葫蘆變異 (BH-BH, 或是 BH 吞噬中子星)
                // ----------------------------------------
                float tidalPull = 1f + heightFraction * timeProgress * stretchStrength;

                // Stretch grows toward the front. With heightFraction 1, timeProgress 0.5 and
                // stretchStrength 2, tidalPull is 2, so Y doubles while the back pole stays put.
                // Dividing the radius by sqrt(tidalPull), about 0.707 here, keeps cross-section
                // area times height unchanged. Max(1, …) stops a pull below 1 from widening the
                // body.
                finalY = stretchedY * tidalPull;

                // 中赤道 (Equator) 在 X/Z 兩軸向同時大幅收縮
                float equatorSqueeze = currentRadius * Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow(v.y * 2f, 2f)));
                
                // 物質拉絲頸部保持牽引體積守恆
                finalRadiusXZ = equatorSqueeze / Mathf.Sqrt(Mathf.Max(1.0f, tidalPull));
            }

            // 轉譯為新的局部頂點座標
            float localHorizRadius = Mathf.Sqrt(v.x * v.x + v.z * v.z);
            Vector3 newV;
            // Each vertex keeps its horizontal direction and only its distance from the Y axis
            // changes; vertices on the axis stay on it, which avoids dividing by a near-zero
            // radius.
            if (localHorizRadius > 0.0001f)
            {
                float hScale = finalRadiusXZ / localHorizRadius;
                newV = new Vector3(v.x * hScale, finalY, v.z * hScale);
            }
            else
            {
                newV = new Vector3(0f, finalY, 0f);
            }

            // ----------------------------------------
            // 實體碰撞防止預測 (Inside Check, 防止實體穿模交疊)
            // ----------------------------------------
            if (isInteractiveBH)
            {
                // The test uses matrices read once before the loop. A vertex inside the opponent's
                // sphere is moved radially onto its surface, then mapped back to local space.
                Vector3 worldVertex = localToWorld.MultiplyPoint3x4(newV);
                float dist = Vector3.Distance(worldVertex, opponentCenter);
                
                if (dist < opponentRadius)
                {
                    Vector3 dir = (worldVertex - opponentCenter).normalized;
                    worldVertex = opponentCenter + dir * opponentRadius;
                    newV = worldToLocal.MultiplyPoint3x4(worldVertex);
                }
            }

            morphVertices[i] = newV;
        }
        
        // 將形變寫入 Mesh
        morphMesh.vertices = morphVertices;
        morphMesh.RecalculateNormals();
        morphMesh.RecalculateBounds();
    }

    public void UpdateRingdown(float finalRadius, float amplitude)
    {
        // 連星合併時的 Ringdown 振盪效果
        float modifiedAmp = amplitude * 0.02f; 
        float currentScaleX = 1f + modifiedAmp;
        // X grows by 1 + a and Y, Z shrink by 1/sqrt(1 + a), so their product stays 1. Amplitude 5
        // gives X 1.1 and Y, Z ≈ 0.953. The 0.01 floor keeps the root defined for amplitudes of
        // -50 or less.
        float currentScaleYZ = 1f / Mathf.Sqrt(Mathf.Max(0.01f, currentScaleX));

        for (int i = 0; i < baseVertices.Length; i++)
        {
            Vector3 v = baseVertices[i];
            
            // 疊加振幅振盪，並恢復為 R*2 直徑
            morphVertices[i] = new Vector3(
                v.x * currentScaleX,
                v.y * currentScaleYZ,
                v.z * currentScaleYZ
            ) * (finalRadius * 2f);
        }

        morphMesh.vertices = morphVertices;
        morphMesh.RecalculateNormals();
        morphMesh.RecalculateBounds();
    }
}
