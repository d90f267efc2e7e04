/*
 * Drives a two-body merger visualization once per frame. RecalculateOrbit builds a frame list with
 * OrbitCalculator.CalculateOrbit. Update then samples that list at currentTime to place, rotate
 * and swap bodies A, B and the merged body C. It also feeds the wave grid's compute shader, the
 * lens material and the graph. Inspector edits are caught by comparing against cached last*
 * copies, and any change rebuilds the frame list. Time comes from playback, which a left click
 * outside the UI toggles, or from the slider. UpdateBodyPositions writes the display* fields and
 * UpdateLensMaterial reads them, so positions must be updated first each frame.
 */
using UnityEngine;

public class SimulationManager : MonoBehaviour
{
    [Header("Target Objects")]
    public GameObject bodyA; 
    public GameObject bodyB; 
    public GameObject bodyC; 

    [Header("Material Settings")]
    public Material lensMaterial;
    public Material nsMaterial;
    private Material bhMaterial;

    [Header("Graph & UI Control")]
    public WaveGraphRenderer graphRenderer; 
    public UnityEngine.UI.Slider timeSlider; 
    public TMPro.TMP_Text currentTimeText; 

    [Header("Wave Visualization")]
    public GravityWaveGrid waveGrid; 
    public float silenceTime = 0.1f; 
    public float waveSpeed = 1500f; 
    public float timeStep = 0.0166f;
    [Range(-1f, 1f)]
    public float waveFadeStart;
    public float waveHeightScale = 100f; 
    public float waveHeightBoostNS = 5f; 
    public float waveAlphaBoostNS = 2f; 
    public float waveHeightBoostBHNS = 2f; 
    public float waveAlphaBoostBHNS = 1.5f; 
    public bool isPreload = false; 
    public float waveInnerRadius = 50f; 
    public float strainThreshold = 0.001f; 
    public float rotationSpeedFactor = 1f; 
    
    [Header("Visual Effects")]
    public Color waveBaseColor = Color.black; 
    public Color waveMidColor = new Color(0f, 0f, 1f, 1f); 
    public Color wavePeakColor = new Color(0f, 1f, 1f, 1f);
    [Range(0.01f, 0.99f)]
    public float waveColorMidpoint = 0.5f;
    [Range(0.01f, 2.0f)]
    public float waveFadeLength = 1.0f;
    [Range(0f, 1f)]
    public float waveAlphaFactor = 1f; 
    
    [Header("NS Merger Visuals")]
    [Range(0.1f, 2.0f)]
    public float nsStretchStrength = 0.5f; 
    [Range(0f, 1f)]
    public float nsThinningFactor = 0.7f; 
    private float transitionProgress = 0f;
    [HideInInspector]
    public float diskMergeProgress = 0f; 

    [Header("Kerr Spin Parameters (0.0 - 0.99)")]
    [Range(0f, 0.99f)]
    public float spinA; 
    [Range(0f, 0.99f)]
    public float spinB; 

    [Header("Simulation Parameters")]
    public float massA = 30f;
    public float massB = 30f;
    public float startTime = -1.0f;
    public float playbackSpeed = 1.0f;
    [Range(5f, 50f)]
    public float orbitSpeedFactor = 15f;
    [Range(5f, 50f)]
    public float orbitDistanceFactor = 15f;

    [Header("Simulation Parameters (BH-BH)")]
    public float mergerLossBHBH = 10f; 
    public float contactFactorBHBH = 1.5f; 

    [Header("Simulation Parameters (NS-NS)")]
    public float mergerLossNSNS = 5f;  
    public float contactFactorNSNS = 1.8f;  

    [Header("Simulation Parameters (BH-NS)")]
    public float mergerLossBHNS = 7f;  
    public float bhnsRocheFactor = 1.0f; 

    [Header("System State")]
    public bool isPlaybackMode = false;
    /// <summary>
    /// Type codes used throughout: 0 selects the black-hole path and 1 the neutron-star path.
    /// RecalculateOrbit and SetShaderVisualParameters treat any pair that is not 0/0 or 1/1 as the
    /// mixed case.
    /// </summary>
    public int bodyTypeA = 0; 
    public int bodyTypeB = 0; 

    [Header("Raytracing Settings")]
    public int maxSteps = 250;
    [Range(100, 3000)]
    public int precisionBuffer = 1000;
    [Range(1f, 10f)]
    public float spinBoost = 1f; 

    [Header("Accretion Disk Settings")]
    [Range(1f, 50f)]
    public float diskRadiusA = 10f; 
    [Range(1f, 50f)]
    public float diskRadiusB = 10f; 
    public Color diskColorA = new Color(1f, 0.4f, 0.1f, 1f); 
    public Color diskColorB = new Color(0.1f, 0.5f, 1f, 1f);
    public Color diskColorC = Color.white; 
    [Range(0.01f, 0.5f)]
    public float noiseScale = 0.1f;
    [Range(0.1f, 10f)]
    public float diskFadePower = 1f;

    [Header("Ringdown Settings")]
    [Range(10f, 100f)]
    public float ringdownDamping = 30f; 
    public float maxNSMass = 2.5f; 
    
    [Header("Visual Toggles")]
    public bool showWave = true; 
    public bool showHorizon = true; 
    public bool showLens = true; 

    [Header("Resolution Settings")]
    [Range(0.1f, 1.0f)]
    public float lensResolutionScale = 0.5f;

    /// <summary>
    /// The display* fields carry per-frame radius, mass and spin from UpdateBodyPositions to
    /// UpdateLensMaterial; after the merger the A slots hold the remnant's values.
    /// </summary>
    [HideInInspector]
    public float displayMassA;
    [HideInInspector]
    public float displayMassB;
    [HideInInspector]
    public float displaySpinA;
    [HideInInspector]
    public float displaySpinB;
    [HideInInspector]
    public float displayRadiusA;
    [HideInInspector]
    public float displayRadiusB;
    [HideInInspector]
    public float displayRadiusC;
    /// <summary>
    /// 1 while the remnant uses the neutron-star material, else 0; Update hides bodyC's mesh when
    /// this is set and the lens is on.
    /// </summary>
    [HideInInspector]
    public float displayIsNSC;

    /// <summary>
    /// Replaced wholesale by RecalculateOrbit; the slider code reads its last element without a
    /// count check, so it must hold at least one frame after each rebuild.
    /// </summary>
    public System.Collections.Generic.List<OrbitCalculator.FrameData> orbitData;
    public float currentTime;
    private bool isMergerPhase = false;

    /// <summary>
    /// Scales the sum of visual radii into the separation where contact starts; RecalculateOrbit
    /// sets it and UpdateBodyPositions reads it.
    /// </summary>
    private float currentAppliedContactFactor = 1.5f;

    // 用于连接外部的 RenderFeature
    public UnityEngine.Rendering.Universal.ScriptableRendererFeature lensFeature;

    // 手动控制开关的方法供 Button 调用
    public void SetLensEffectActive(float value)
    {
        // Slider 的 OnValueChanged 是 float。我们将 > 0.5 视为开 (true)
        showLens = value > 0.5f;
    }

    /// <summary>
    /// Taken from bodyC's shared material in Start and reused for any black-hole body, including A
    /// and B before the merger.
    /// </summary>
    private Material mergerMaterial; 

    /// <summary>
    /// Captures materials, builds the orbit, then syncs the cached parameters so the first Update
    /// does not see a change and rebuild again.
    /// </summary>
    void Start()
    {
        if (bodyA != null) 
            bhMaterial = bodyA.GetComponent<MeshRenderer>().sharedMaterial;
        
        if (bodyC != null)
            mergerMaterial = bodyC.GetComponent<MeshRenderer>().sharedMaterial;

        RecalculateOrbit();

        currentTime = startTime;
        SyncLastParameters();
        
        if (timeSlider != null)
        {
            timeSlider.minValue = startTime;
            // The slider covers the whole frame list, from startTime to the time of the last
            // frame.
            timeSlider.maxValue = orbitData[orbitData.Count - 1].time;
            timeSlider.value = startTime;
        }

        UpdateBodyPositions(currentTime);

        if (waveGrid != null)
        {
            // Shader parameters are pushed before the first mesh update so the initial wave uses
            // the current colors and scales.
            SetShaderVisualParameters();
            waveGrid.Initialize(orbitData);
            waveGrid.UpdateWaveMesh(currentTime, waveSpeed, startTime, timeStep, isPreload);
        }
    }

    /// <summary>
    /// Snapshot of the inspector values at the last rebuild; ParametersChanged compares against
    /// these.
    /// </summary>
    private float lastTimeStep;
    private float lastStartTime;
    private float lastSpeedFactor;
    private float lastDistanceFactor;
    private float lastMassA;
    private float lastMassB;
    private float lastSpinA;
    private float lastSpinB;
    private int lastBodyTypeA;
    private int lastBodyTypeB;
    private float lastML_BHBH;
    private float lastCF_BHBH;
    private float lastML_NSNS;
    private float lastCF_NSNS;
    private float lastML_BHNS;
    private float lastRocheFactor;
    private float lastResolutionScale;

    void Update()
    {
        // On any change the caches are resynced and the orbit is rebuilt. The slider range then
        // follows the new frame list, and currentTime is pulled up to startTime if it falls below
        // it.
        if (ParametersChanged()) 
        {
            SyncLastParameters();
            RecalculateOrbit();
            
            if (timeSlider != null)
            {
                timeSlider.minValue = startTime;
                timeSlider.maxValue = orbitData[orbitData.Count - 1].time;
                if (currentTime < startTime) { currentTime = startTime; timeSlider.value = currentTime; }
            }
        }

        if (bodyA != null && Camera.main != null)
        {
            float distToA = Vector3.Distance(Camera.main.transform.position, bodyA.transform.position);
            float distToB = Vector3.Distance(Camera.main.transform.position, bodyB.transform.position);
            // Example: camera 100 units from A and 300 from B gives ceil(100 / 2) = 50, plus the
            // default buffer of 1000, for 1050 steps.
            maxSteps = Mathf.CeilToInt(Mathf.Min(distToA, distToB) / 2f) + precisionBuffer;
        }

        if (UnityEngine.InputSystem.Mouse.current != null && UnityEngine.InputSystem.Mouse.current.leftButton.wasPressedThisFrame)
        {
            // Clicks over UI elements are ignored, so dragging the slider does not also toggle
            // playback.
            if (!UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject())
            {
                // Starting playback while within 0.01 of the last frame restarts from startTime
                // instead of stopping again at once.
                if (!isPlaybackMode && orbitData != null && orbitData.Count > 0)
                {
                    float endTimeValue = orbitData[orbitData.Count - 1].time;
                    if (currentTime >= endTimeValue - 0.01f) currentTime = startTime;
                }
                isPlaybackMode = !isPlaybackMode;
            }
        }

        if (isPlaybackMode && orbitData != null && orbitData.Count > 0)
        {
            // Playback advances scaled real time, clamps at the last frame, stops there, and
            // writes the slider so the two stay in step; when paused, the slider is the time
            // source.
            currentTime += Time.deltaTime * playbackSpeed;
            float targetEndTime = orbitData[orbitData.Count - 1].time;
            if (currentTime >= targetEndTime) { currentTime = targetEndTime; isPlaybackMode = false; }
            if (timeSlider != null) timeSlider.value = currentTime;
        }
        else if (!isPlaybackMode && timeSlider != null)
        {
            currentTime = timeSlider.value;
        }

        if (currentTimeText != null)
        {
            // Shows the current time with two decimals.
            currentTimeText.text = string.Format("時間：{0:F2}秒", currentTime);
        }

        // Order matters: UpdateLensMaterial reads the transforms, active states and display*
        // values that UpdateBodyPositions has just set.
        UpdateBodyPositions(currentTime);
        UpdateLensMaterial();

        if (showWave && waveGrid != null)
        {
            SetShaderVisualParameters();
            // The wave mesh is only refreshed while showWave is on, so it holds its last state
            // while hidden.
            waveGrid.UpdateWaveMesh(currentTime, waveSpeed, startTime, timeStep, isPreload);
        }

        if (graphRenderer != null)
        {
            graphRenderer.UpdateGraph(currentTime);
        }

        // --- 应用全局可见性开关与相位遮罩逻辑 ---
        if (bodyA != null) 
        {
            // 当镜头模式开启，且该 Body 为 NS 时，隐藏原始Body，只显示Raytracing的画面
            bool hideModelA = showLens && bodyTypeA != 0;
            bodyA.GetComponent<MeshRenderer>().enabled = showHorizon && !hideModelA;
        }
        
        if (bodyB != null) 
        {
            bool hideModelB = showLens && bodyTypeB != 0;
            bodyB.GetComponent<MeshRenderer>().enabled = showHorizon && !hideModelB;
        }
        
        // Treats displayIsNSC as a flag with a 0.5 threshold.
        bool isNSC = displayIsNSC > 0.5f;
        if (bodyC != null) 
        {
            bodyC.GetComponent<MeshRenderer>().enabled = showHorizon && !(showLens && isNSC);
        }
        
        if (waveGrid != null) 
        {
            waveGrid.GetComponent<MeshRenderer>().enabled = showWave;
        }
    }

    /// <summary>
    /// Chooses merger loss and contact factor by pair type, feeds both with the visual radii to
    /// CalculateOrbit, then reinitializes the wave grid and graph with the new frames.
    /// </summary>
    public void RecalculateOrbit()
    {
        float finalMergerLoss = 0f;
        currentAppliedContactFactor = 0f;

        // 使用数字判断类型：BH=0, NS=1
        if (bodyTypeA == 0 && bodyTypeB == 0)
        {
            finalMergerLoss = mergerLossBHBH;
            currentAppliedContactFactor = contactFactorBHBH;
        }
        else if (bodyTypeA == 1 && bodyTypeB == 1)
        {
            finalMergerLoss = mergerLossNSNS;
            currentAppliedContactFactor = contactFactorNSNS;
        }
        else
        {
            finalMergerLoss = mergerLossBHNS;
            float bhMass = (bodyTypeA == 0) ? massA : massB;
            float nsMass = (bodyTypeA == 1) ? massA : massB;
            float nsRadius = (bodyTypeA == 1) ? GetVisualRadius(massA, spinA, 1) : GetVisualRadius(massB, spinB, 1);
            float bhRadius = (bodyTypeA == 0) ? GetVisualRadius(massA, spinA, 0) : GetVisualRadius(massB, spinB, 0);
            // Mixed-pair example: a black hole of mass 30 and spin 0 has radius 60, and a neutron
            // star of 1.4 has radius 7. The tidal radius is 7 × 2.44 × (30 / 1.4)^0.333 ≈ 47.4.
            // The geometric contact is (7 + 60) × 1.2 = 80.4. The larger value wins, giving a
            // factor of 80.4 / 67 = 1.2, and that factor never drops below 1.2.
            float rocheRadius = nsRadius * 2.44f * Mathf.Pow(bhMass / nsMass, 0.333f) * bhnsRocheFactor;
            float geomContact = (nsRadius + bhRadius) * 1.2f;
            currentAppliedContactFactor = Mathf.Max(rocheRadius, geomContact) / (nsRadius + bhRadius);
        }

        float rA = GetVisualRadius(massA, spinA, bodyTypeA);
        float rB = GetVisualRadius(massB, spinB, bodyTypeB);

        orbitData = OrbitCalculator.CalculateOrbit(massA, massB, rA, rB, 
            startTime, orbitSpeedFactor, orbitDistanceFactor, timeStep, silenceTime, finalMergerLoss, currentAppliedContactFactor);

        if (waveGrid != null)
        {
            waveGrid.Initialize(orbitData);
        }

        if (graphRenderer != null)
        {
            graphRenderer.InitializeGraph(orbitData);
        }
    }

    /// <summary>
    /// Public entry point that rewinds to startTime and rebuilds everything at once. It syncs the
    /// caches after the rebuild so the next Update does not rebuild again.
    /// </summary>
    public void ForceRefresh()
    {
        currentTime = startTime;
        RecalculateOrbit();
        SyncLastParameters();

        if (timeSlider != null)
        {
            timeSlider.minValue = startTime;
            timeSlider.maxValue = orbitData[orbitData.Count - 1].time;
            timeSlider.value = currentTime;
        }

        UpdateBodyPositions(currentTime);
        UpdateLensMaterial();
        
        if (showWave && waveGrid != null)
        {
            SetShaderVisualParameters();
            waveGrid.UpdateWaveMesh(currentTime, waveSpeed, startTime, timeStep, isPreload);
        }
        
        if (graphRenderer != null)
        {
            graphRenderer.InitializeGraph(orbitData);
        }
    }

    private bool ParametersChanged()
    {
        // Uses exact float comparison, so any inspector edit to these values triggers a full orbit
        // rebuild; values outside this list never do.
        return orbitSpeedFactor != lastSpeedFactor || 
               orbitDistanceFactor != lastDistanceFactor || 
               massA != lastMassA || 
               massB != lastMassB || 
               spinA != lastSpinA || 
               spinB != lastSpinB || 
               bodyTypeA != lastBodyTypeA || 
               bodyTypeB != lastBodyTypeB ||
               timeStep != lastTimeStep ||
               startTime != lastStartTime ||
               mergerLossBHBH != lastML_BHBH ||
               contactFactorBHBH != lastCF_BHBH ||
               mergerLossNSNS != lastML_NSNS ||
               contactFactorNSNS != lastCF_NSNS ||
               mergerLossBHNS != lastML_BHNS ||
               bhnsRocheFactor != lastRocheFactor ||
               lensResolutionScale != lastResolutionScale;
    }

    private void SyncLastParameters()
    {
        lastSpeedFactor = orbitSpeedFactor;
        lastDistanceFactor = orbitDistanceFactor;
        lastMassA = massA;
        lastMassB = massB;
        lastSpinA = spinA;
        lastSpinB = spinB;
        lastBodyTypeA = bodyTypeA;
        lastBodyTypeB = bodyTypeB;
        lastTimeStep = timeStep;
        lastStartTime = startTime;
        lastML_BHBH = mergerLossBHBH;
        lastCF_BHBH = contactFactorBHBH;
        lastML_NSNS = mergerLossNSNS;
        lastCF_NSNS = contactFactorNSNS;
        lastML_BHNS = mergerLossBHNS;
        lastRocheFactor = bhnsRocheFactor;
        lastResolutionScale = lensResolutionScale;
    }

    /// <summary>
    /// Neutron stars use 5 × mass regardless of spin. Other types use m(1 + sqrt(1 − s²)), the Kerr
    /// outer horizon with a = s·m. Mass 30 gives 60 at spin 0 and about 34.2 at spin 0.99. The Max
    /// guard keeps spins above 1 from producing NaN.
    /// </summary>
    public float GetVisualRadius(float m, float s, int type) 
    {
        if (type == 1) return m * 5.0f;
        return m * (1f + Mathf.Sqrt(Mathf.Max(0f, 1f - s * s)));
    }

    private void SetShaderVisualParameters()
    {
        // Callers must check waveGrid for null; a missing compute shader skips the whole update.
        ComputeShader shader = waveGrid.waveCompute;
        if (shader == null) return;

        // 根据物理类型动态调整基础参数
        float finalHeightScale = waveHeightScale;
        float finalAlphaFactor = waveAlphaFactor;
        float finalThreshold = strainThreshold;

        // Neutron-star pairs get a taller, more opaque wave and a threshold 100 times lower, so
        // the default 0.001 becomes 0.00001. Black-hole pairs keep the base values.
        if (bodyTypeA == 1 && bodyTypeB == 1) // NS-NS
        {
            finalHeightScale *= waveHeightBoostNS;
            finalAlphaFactor = Mathf.Clamp01(waveAlphaFactor * waveAlphaBoostNS);
            finalThreshold *= 0.01f; // 显著降低阈值，让缓慢的引力波显形
        }
        else if (bodyTypeA != bodyTypeB) // BH-NS
        {
            finalHeightScale *= waveHeightBoostBHNS;
            finalAlphaFactor = Mathf.Clamp01(waveAlphaFactor * waveAlphaBoostBHNS);
            // Mixed pairs scale the threshold by 0.05, so 0.001 becomes 0.00005.
            finalThreshold *= 0.05f; // 介于两者之间
        }

        shader.SetVector("waveBaseColor", waveBaseColor);
        shader.SetVector("waveMidColor", waveMidColor);
        shader.SetVector("wavePeakColor", wavePeakColor);
        shader.SetFloat("waveColorMidpoint", waveColorMidpoint);
        shader.SetFloat("waveFadeStart", waveFadeStart);
        shader.SetFloat("waveFadeLength", waveFadeLength);
        shader.SetFloat("waveAlphaFactor", finalAlphaFactor);
        shader.SetFloat("waveHeightScale", finalHeightScale);
        shader.SetFloat("waveInnerRadius", waveInnerRadius);
        shader.SetFloat("strainThreshold", finalThreshold);
    }

    /// <summary>
    /// Finds the frame pair around t and picks one of three stages. Before t = 0 with the bodies
    /// apart is the inspiral; before t = 0 within contact distance is the contact stage; from t = 0
    /// on is the remnant ringdown. The code writes transforms, materials, morphs and the display*
    /// values for whichever stage applies.
    /// </summary>
    private void UpdateBodyPositions(float t)
    {
        if (orbitData == null || orbitData.Count == 0) return;

        // 静态视觉半径计算
        float currentVisRadA = GetVisualRadius(massA, spinA, bodyTypeA);
        float currentVisRadB = GetVisualRadius(massB, spinB, bodyTypeB);

        // 合并后的质量与自转计算
        float mergedMass = (massA + massB) * 0.95f; 
        float orbitalTerm = 1.732f * massA * massB;
        // Example: masses 30 and 30 with zero spins give 1.732 × 900 = 1558.8, divided by 57² =
        // 3249, for a merged spin of about 0.48, capped at 0.99.
        float mergedSpin = Mathf.Min((spinA * massA * massA + spinB * massB * massB + orbitalTerm) / (mergedMass * mergedMass), 0.99f);

        // At or before the first frame, the state is reset to two bodies with no merge progress;
        // the search below then positions them.
        if (t <= orbitData[0].time + 0.001f)
        {
            isMergerPhase = false;
            if (bodyA != null) bodyA.SetActive(true);
            if (bodyB != null) bodyB.SetActive(true);
            if (bodyC != null) bodyC.SetActive(false);
            if (bodyA != null) bodyA.transform.localScale = Vector3.one;
            if (bodyB != null) bodyB.transform.localScale = Vector3.one;
            transitionProgress = 0f; 
            diskMergeProgress = 0f; 
        }

        // Linear search for the first frame pair bracketing t with a 0.001 tolerance. If t lies
        // beyond the last frame, nothing here changes and the scene keeps its previous state.
        for (int i = 0; i < orbitData.Count - 1; i++)
        {
            if (t >= orbitData[i].time - 0.001f && t <= orbitData[i + 1].time + 0.001f)
            {
                float timeSegment = orbitData[i + 1].time - orbitData[i].time;
                float segmentProgress = Mathf.Clamp01((t - orbitData[i].time) / timeSegment);
                float phase = Mathf.Lerp(orbitData[i].phase, orbitData[i + 1].phase, segmentProgress);
                // Orbital phase in radians becomes a negated angle in degrees; each body spins by
                // it scaled by its own spin and rotationSpeedFactor.
                float bodyRotationDeg = -phase * Mathf.Rad2Deg;
                
                Vector3 posA = Vector3.Lerp(orbitData[i].positionA, orbitData[i + 1].positionA, segmentProgress);
                Vector3 posB = Vector3.Lerp(orbitData[i].positionB, orbitData[i + 1].positionB, segmentProgress);
                float currentDist = Vector3.Distance(posA, posB);
                float visualContactDist = currentAppliedContactFactor * (currentVisRadA + currentVisRadB);

                // Inspiral stage: the bodies sit at their interpolated positions. Neutron stars
                // get nsMaterial and black holes get mergerMaterial. The morphers receive zero
                // stretch.
                if (t < 0f && currentDist > visualContactDist)
                {
                    isMergerPhase = false;
                    bodyA.SetActive(true); bodyB.SetActive(true); bodyC.SetActive(false);
                    bodyA.transform.position = posA;
                    bodyB.transform.position = posB;
                    bodyA.transform.rotation = Quaternion.Euler(0, bodyRotationDeg * spinA * rotationSpeedFactor, 0);
                    bodyB.transform.rotation = Quaternion.Euler(0, bodyRotationDeg * spinB * rotationSpeedFactor, 0);
                    bodyA.GetComponent<MeshRenderer>().sharedMaterial = bodyTypeA == 1 ? nsMaterial : mergerMaterial;
                    bodyB.GetComponent<MeshRenderer>().sharedMaterial = bodyTypeB == 1 ? nsMaterial : mergerMaterial;

                    BHMorpher m1 = bodyA.GetComponent<BHMorpher>();
                    BHMorpher m2 = bodyB.GetComponent<BHMorpher>();
                    if (m1) m1.UpdateMorph(currentVisRadA, currentVisRadB, currentDist, massA, massB, 0f, false, 0, 0, 0, posB, currentVisRadB);
                    if (m2) m2.UpdateMorph(currentVisRadA, currentVisRadB, currentDist, massA, massB, 0f, false, 1, 0, 0, posA, currentVisRadA);
                    displayMassA = massA;
                    displayMassB = massB;
                    displayRadiusA = currentVisRadA;
                    displayRadiusB = currentVisRadB;
                    displaySpinA = spinA;
                    displaySpinB = spinB;
                    return;
                }

                // Contact stage: t is still before 0 but the separation is inside the contact
                // distance.
                if (t < 0f)
                {
                    isMergerPhase = true;
                    bool isBinaryNS = (bodyTypeA == 1 && bodyTypeB == 1);
                    bool isHybrid = (bodyTypeA != bodyTypeB);
                    float currentVisRadC = GetVisualRadius(mergedMass, mergedSpin, isBinaryNS ? 1 : 0);
                    float mergeTargetDist = currentVisRadC * 0.5f; 
                    // 0 at the contact distance, 1 at half the remnant radius. Example: two
                    // 30-mass, spin-0 black holes with factor 1.5 make contact at 180. The remnant
                    // radius is about 107, giving a target of 53.5, so a separation of 116.75
                    // yields 0.5. There the sine stretch peaks at 1, and it is 0 at both ends.
                    float interpolationFactor = Mathf.Clamp01(Mathf.InverseLerp(visualContactDist, mergeTargetDist, currentDist));
                    float stretchValue = Mathf.Sin(Mathf.PI * interpolationFactor);

                    // Above a separation of 0.05 the two bodies are still drawn; closer than that,
                    // only C is shown at the origin.
                    if (currentDist > 0.05f)
                    {
                        bodyA.SetActive(true); bodyB.SetActive(true); bodyC.SetActive(false);
                        // Quadratic ease toward the origin: at factor 0.5 each body has moved a
                        // quarter of the way in.
                        float easeFactor = interpolationFactor * interpolationFactor;
                        bodyA.transform.position = Vector3.Lerp(posA, Vector3.zero, easeFactor);
                        bodyB.transform.position = Vector3.Lerp(posB, Vector3.zero, easeFactor);
                        bodyA.GetComponent<MeshRenderer>().sharedMaterial = bodyTypeA == 1 ? nsMaterial : mergerMaterial;
                        bodyB.GetComponent<MeshRenderer>().sharedMaterial = bodyTypeB == 1 ? nsMaterial : mergerMaterial;
                        
                        // Turns each body's local up axis toward its companion so the morph
                        // stretch points along the line between them.
                        Vector3 dirToB = (posB - posA).normalized;
                        if (dirToB != Vector3.zero)
                        {
                            bodyA.transform.rotation = Quaternion.FromToRotation(Vector3.up, dirToB);
                            bodyB.transform.rotation = Quaternion.FromToRotation(Vector3.up, -dirToB);
                        }
                        
                        // In a mixed pair, the black hole's radius and mass grow toward the
                        // remnant while the neutron star's mass drains to zero and its radius
                        // stays fixed.
                        if (isHybrid) 
                        {
                            if (bodyTypeA == 0) // BH-NS
                            {
                                displayRadiusA = Mathf.Lerp(currentVisRadA, currentVisRadC, interpolationFactor);
                                displayRadiusB = currentVisRadB;
                                displayMassA = Mathf.Lerp(massA, mergedMass, interpolationFactor);
                                displayMassB = Mathf.Lerp(massB, 0f, interpolationFactor);
                            }
                            else // NS-BH
                            {
                                displayRadiusA = currentVisRadA;
                                displayRadiusB = Mathf.Lerp(currentVisRadB, currentVisRadC, interpolationFactor);
                                displayMassB = Mathf.Lerp(massB, mergedMass, interpolationFactor);
                                displayMassA = Mathf.Lerp(massA, 0f, interpolationFactor);
                            }
                        }
                        else // 同种类型
                        {
                            displayRadiusA = Mathf.Lerp(currentVisRadA, currentVisRadC, interpolationFactor);
                            displayRadiusB = Mathf.Lerp(currentVisRadB, currentVisRadC, interpolationFactor);
                            displayMassA = massA; // 保持原质量不变，让 C 独立显示未来合并后的质量
                            displayMassB = massB; 
                        }
                        
                        // 仅 NS 触发视觉拉伸，且仅作用于自身模型
                        float stretchA = (bodyTypeA == 1) ? nsStretchStrength : (isBinaryNS ? nsStretchStrength * 0.2f : 0f);
                        float stretchB = (bodyTypeB == 1) ? nsStretchStrength : (isBinaryNS ? nsStretchStrength * 0.2f : 0f);

                        BHMorpher m1 = bodyA.GetComponent<BHMorpher>();
                        BHMorpher m2 = bodyB.GetComponent<BHMorpher>();
                        if (m1) m1.UpdateMorph(displayRadiusA, displayRadiusB, currentDist, massA, massB, stretchValue, isHybrid, 0, stretchA, nsThinningFactor, bodyB.transform.position, displayRadiusB);
                        if (m2) m2.UpdateMorph(displayRadiusA, displayRadiusB, currentDist, massA, massB, stretchValue, isHybrid, 1, stretchB, nsThinningFactor, bodyA.transform.position, displayRadiusA);
                    }
                    else
                    {
                        bodyA.SetActive(false); bodyB.SetActive(false); bodyC.SetActive(true);
                        bodyC.transform.position = Vector3.zero;
                        bodyC.GetComponent<MeshRenderer>().sharedMaterial = isBinaryNS ? nsMaterial : mergerMaterial;
                    }
                    // Passed to the lens material as _MergeProgress; it is set to 1 once t reaches
                    // 0.
                    diskMergeProgress = interpolationFactor; 
                    return;
                }

                // Ringdown stage: only C is shown, fixed at the origin and turning at the merged
                // spin rate.
                diskMergeProgress = 1f;
                bodyA.SetActive(false); bodyB.SetActive(false); bodyC.SetActive(true);
                
                // 确保 BodyC 始终位于 0,0,0，并使用质心合并的自转速度
                bodyC.transform.position = Vector3.zero;
                bodyC.transform.rotation = Quaternion.Euler(0, bodyRotationDeg * mergedSpin * rotationSpeedFactor, 0);
                
                // 合并后的阻尼和材质逻辑
                float damping = Mathf.Exp(-t * ringdownDamping);
                bool useNSC = false;
                float fadeOutFactor = 0f;
                
                bool isBinaryNSRemnant = (bodyTypeA == 1 && bodyTypeB == 1);
                // Only neutron-star pairs can exceed the limit. With the default 2.5, 1.4 + 1.4
                // gives 2.66 and collapses to a black hole, while 1.3 + 1.3 gives 2.47 and stays a
                // neutron star.
                bool initialMassExceeded = isBinaryNSRemnant && mergedMass >= maxNSMass;
                
                if (isBinaryNSRemnant)
                {
                    if (initialMassExceeded)
                    {
                        // 超过 NS 质量上限：随阻尼衰减由 NS 过渡到 BH
                        fadeOutFactor = Mathf.Clamp01(Mathf.InverseLerp(0.5f, 0.05f, damping)); 
                            
                        if (damping > 0.05f) useNSC = true;
                    }
                    else
                    {
                        useNSC = true;
                    }
                }

                if (bodyC != null) 
                {
                    bodyC.GetComponent<MeshRenderer>().sharedMaterial = useNSC ? nsMaterial : mergerMaterial;
                }

                // 体积：超质量 NS 在 NS 与 BH 半径之间过渡；其余 NS 保持 NS 半径；BH 与混合体使用 BH 半径。
                float nsRadiusC = GetVisualRadius(mergedMass, mergedSpin, 1);
                float bhRadiusC = GetVisualRadius(mergedMass, mergedSpin, 0);
                // A collapsing remnant slides from the neutron-star radius to the horizon radius
                // as fadeOutFactor grows.
                float finalVisRadC = initialMassExceeded ? Mathf.Lerp(nsRadiusC, bhRadiusC, fadeOutFactor) : (isBinaryNSRemnant ? nsRadiusC : bhRadiusC);
                BHMorpher mC = bodyC.GetComponent<BHMorpher>();
                if (mC != null)
                {
                    // 进入平滑环化前，强制清除残留的 Trumpet 扩散参数
                    if (initialMassExceeded && damping <= 0.05f && damping > 0.04f)
                    {
                        mC.ResetMesh();
                    }
                    
                    // 计算合并后 NS 自转的倍频引力波张力 (Strain)
                    float ringdownAmplitude = Mathf.Lerp(orbitData[i].strain, orbitData[i+1].strain, segmentProgress) 
                                  * Mathf.Cos(phase * 2.0f)
                                  * (useNSC ? 8.0f : 1.0f); // NS倍频增幅补偿
                                  
                    mC.UpdateRingdown(finalVisRadC, ringdownAmplitude);
                }
                
                displayRadiusC = finalVisRadC;
                displayIsNSC = useNSC ? 1f : 0f;
                // The A slots carry the remnant and the B slots are zeroed, so the lens shader
                // sees a single body.
                displayMassA = mergedMass; // 合并完成后 displayMassA 为合并后的质量
                displayMassB = 0f;
                displayRadiusA = finalVisRadC; // A 本质就是 C
                displayRadiusB = 0f;
                displaySpinA = mergedSpin;
                displaySpinB = 0f;
                return;
            }
        }
    }

    /// <summary>
    /// Pushes per-frame state to the lens material. Inactive A or B fall back to C's position, so
    /// after the merger both positions point at the remnant. It also switches the linked renderer
    /// feature with showLens.
    /// </summary>
    private void UpdateLensMaterial()
    {
        if (lensMaterial == null) return;

        lensMaterial.SetVector("_PosA", bodyA != null && bodyA.activeSelf ? bodyA.transform.position : bodyC != null ? bodyC.transform.position : Vector3.zero);
        lensMaterial.SetVector("_PosB", bodyB != null && bodyB.activeSelf ? bodyB.transform.position : bodyC != null ? bodyC.transform.position : Vector3.zero);
        lensMaterial.SetFloat("_MassA", displayMassA);
        lensMaterial.SetFloat("_MassB", displayMassB);
        lensMaterial.SetFloat("_BodyTypeA", bodyTypeA);
        lensMaterial.SetFloat("_BodyTypeB", bodyTypeB);
        lensMaterial.SetFloat("_RadiusA", displayRadiusA);
        lensMaterial.SetFloat("_RadiusB", displayRadiusB);
        lensMaterial.SetFloat("_RadiusC", displayRadiusC);
        lensMaterial.SetFloat("_IsNSC", displayIsNSC);
        lensMaterial.SetFloat("_SpinA", displaySpinA);
        lensMaterial.SetFloat("_SpinB", displaySpinB);
        lensMaterial.SetFloat("_SpinBoost", spinBoost);
        lensMaterial.SetFloat("_MaxSteps", maxSteps);
        lensMaterial.SetFloat("_DiskRadiusA", diskRadiusA);
        lensMaterial.SetFloat("_DiskRadiusB", diskRadiusB);
        lensMaterial.SetColor("_DiskColorA", diskColorA);
        lensMaterial.SetColor("_DiskColorB", diskColorB);
        lensMaterial.SetColor("_DiskColorC", diskColorC);
        lensMaterial.SetFloat("_NoiseScale", noiseScale);
        lensMaterial.SetFloat("_DiskFadePower", diskFadePower);
        lensMaterial.SetFloat("_MergeProgress", diskMergeProgress);
        lensMaterial.SetFloat("_ResolutionScale", lensResolutionScale);
        
        // Pass active state to shader
        lensMaterial.SetFloat("_IsActive", showLens ? 1f : 0f);

        // 使用 RenderFeature 开关逻辑，与平台的 ScriptableRendererFeature 绑定
        if (lensFeature != null)
        {
            lensFeature.SetActive(showLens);
        }
    }
}
