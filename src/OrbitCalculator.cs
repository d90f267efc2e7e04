/*
 * Precomputes a binary merger as time-ordered frames of body positions, a visual wave strain and
 * an orbital phase. CalculateOrbit walks backwards from the merger at t = 0 to startTime, taking
 * frequency from time to coalescence and separation from Kepler's third law. It then reverses the
 * list and appends an exponentially decaying ringdown with both bodies at the origin, followed by
 * a silent tail. Phase runs continuously through all three parts.
 */
using System.Collections.Generic;
using UnityEngine;

public static class OrbitCalculator
{
    public const float LightSpeed = 3000f; // 光速 (單位/秒)

    // 以純數值結構傳遞幀資料
    public struct FrameData
    {
        /// <summary>
        /// Fields are laid out in declaration order, 36 bytes in all, which is the layout a GPU
        /// buffer copy of this struct sees.
        /// </summary>
        public float time;
        public Vector3 positionA;
        public Vector3 positionB;
        public float strain;
        public float phase;
    }

    public static List<FrameData> CalculateOrbit(
        float massA, 
        float massB, 
        float radA, 
        float radB, 
        float startTime, 
        float speedFactor = 15f, 
        float distanceFactor = 15f, 
        float timeStep = 0.0166f, 
        float silenceTime = 0.1f,
        float mergerLossFactor = 5f,          // 合併輻射增益係數
        float contactFactor = 1.5f)           // 合併接觸閾值係數
    {
        List<FrameData> frames = new List<FrameData>();

        float totalMass = massA + massB;
        // Equals (mA·mB)^0.6 / M^0.2; equal masses of 1 give M = 2 and a chirp mass of about
        // 0.871.
        float chirpMass = Mathf.Pow((massA * massB) / totalMass, 0.6f) * Mathf.Pow(totalMass, 0.4f);

        // --- 數值校準常數 ---
        float K = speedFactor;                    // 軌道頻率標定係數
        float D = distanceFactor * totalMass;     // 主星距離與標定刻度

        // 重力波振幅可視化係數，與啁啾質量成正比，用於 Shader 可視化放大
        float kVis = 0.02f * chirpMass;

        // 相撞極限閾值：兩星半徑和乘以接觸係數
        float contactDist = contactFactor * (radA + radB); 

        float softening = 0.1f;
        float phase = 0f;

        // ==========================================
        // 1. 吸引階段 (Inspiralling, t <= 0):
        // ==========================================
        for (float t = 0f; t >= startTime - timeStep; t -= timeStep)
        {
            // startTime is expected to be negative; the loop stops once t drops below startTime -
            // timeStep, so it includes a frame at or just beyond startTime.
            FrameData data = new FrameData();
            data.time = t;

            // The 0.01 floor caps omega at merger. Omega grows as tCoal^-0.375, and separation
            // follows pRel ∝ (M/ω²)^(1/3), so separation scales roughly as tCoal^0.25.
            float tCoal = Mathf.Max(-t, 0.01f);
            float omega = K * Mathf.Pow(chirpMass / tCoal, 0.375f);
            float pRel = D * Mathf.Pow(totalMass / (omega * omega), 0.333f);

            // 合併判定：當兩星相對距離小於接觸距離
            if (pRel < contactDist)
            {
                // 越深入接觸距離，輻射係數越大 (0 到 1)
                float radiationFactor = Mathf.Clamp01(1f - pRel / contactDist);

                // 依輻射係數放大塌縮時間，重新推算角速度
                float mergerBoost = 1f + radiationFactor * (mergerLossFactor - 1f);
                // Stretching tCoal by the boost widens pRel by about boost^0.25: at full depth
                // with the default factor 5, separation grows about 1.5 times. Strain below still
                // uses the unmodified omega.
                float modifiedTCoal = tCoal * mergerBoost;
                
                // 用修正後的角速度重新結算相對距離
                float modOmega = K * Mathf.Pow(chirpMass / Mathf.Max(modifiedTCoal, 0.01f), 0.375f);
                pRel = D * Mathf.Pow(totalMass / (modOmega * modOmega), 0.333f);
            }

            // 收束於主星實體接觸點
            if (pRel < softening)
            {
                pRel = 0.0f; // 真觸碰：相對距離歸零
            }

            // --- 重心位置依質量加權分配 ---
            // Unity +Y 朝上作為轉軸
            float orbitRadiusA = pRel * (massB / totalMass);
            // Mass-weighted radii on opposite sides keep the centre of mass at the origin, since
            // mA·rA = mB·rB.
            float orbitRadiusB = pRel * (massA / totalMass);

            data.positionA = new Vector3(
                orbitRadiusA * Mathf.Cos(phase),
                0f,
                orbitRadiusA * Mathf.Sin(phase)
            );
            data.positionB = new Vector3(
                -orbitRadiusB * Mathf.Cos(phase),
                0f,
                -orbitRadiusB * Mathf.Sin(phase)
            );

            // Strain is zero once the separation has collapsed to zero; otherwise it grows as
            // omega^(2/3).
            data.strain = (pRel > 0f) ? (kVis * Mathf.Pow(omega, 0.666f)) : 0f;
            data.phase = phase;

            frames.Add(data);

            // 向前累積相位
            phase -= omega * timeStep;
        }

        // 軌跡反轉：按時間先後順序排列
        frames.Reverse();

        // ==========================================
        // 2. 衰減與Ringdown (Ringdown, t > 0):
        // - 合併體位置固定於原點
        // - 幅度指數抑制 (e^-t)
        // ==========================================
        float ringdownOmega = K * Mathf.Pow(chirpMass / 0.01f, 0.375f); // 延續合併瞬間角速度
        float currentRingdownPhase = 0f;
        float t_ringdown = timeStep;
        bool ringdownEnded = false;

        for (; !ringdownEnded && t_ringdown <= 5.0f; t_ringdown += timeStep)
        {
            FrameData data = new FrameData();
            data.time = t_ringdown;
            
            data.positionA = Vector3.zero;
            data.positionB = Vector3.zero;

            // 指數衰減 (Exponential Ringdown Dissipation)
            float decayFactor = Mathf.Exp(-t_ringdown * 30.0f);
            currentRingdownPhase += ringdownOmega * timeStep;

            float finalStrain = kVis * Mathf.Pow(ringdownOmega, 0.666f) * decayFactor;
            data.strain = finalStrain;
            data.phase = currentRingdownPhase;

            frames.Add(data);

            // 自動截停標記
            if (finalStrain < 0.001f)
            {
                ringdownEnded = true;
            }
        }

        // Silent Time (靜默段)：相位以固定角速度推進
        // Starts at the t_ringdown reached after the loop ends, so there is a timeStep gap between
        // the last ringdown frame and the first silent one.
        for (float t_silence = t_ringdown; t_silence <= t_ringdown + silenceTime; t_silence += timeStep)
        {
            FrameData data = new FrameData();
            data.time = t_silence;
            data.positionA = Vector3.zero;
            data.positionB = Vector3.zero;
            // Zero strain with phase still advancing; the defaults 0.1 and 0.0166 give about seven
            // frames.
            data.strain = 0f;
            
            currentRingdownPhase += ringdownOmega * timeStep;
            data.phase = currentRingdownPhase;

            frames.Add(data);
        }

        return frames;
    }
}
