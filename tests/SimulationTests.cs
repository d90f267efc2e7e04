/*
 * Drives a whole ExampleScene frame by frame to check how SimulationManager uses its orbit table
 * for playback, slider scrubbing, body meshes, lens shader uniforms, the wave grid's compute
 * bindings and the waveform graph. Each test builds a scene through Started, advances it with
 * Frame (optionally with a click) and moves time with Scrub. Expected values are worked out from
 * the orbitData the scene holds rather than from fixed numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

// The scene, the input devices and Time are global, as in Unity, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SimulationTests
{
    /// <summary>
    /// The setup delegate runs before Start, so Start builds the orbit table from the changed
    /// fields; the pair-type test compares that table right after Start.
    /// </summary>
    internal static ExampleScene Started(Action<SimulationManager> setup = null)
    {
        var scene = new ExampleScene();
        setup?.Invoke(scene.simulation);
        scene.Start();
        return scene;
    }

    /// <summary>
    /// The last frame's time is where playback halts and what the slider's maximum becomes.
    /// </summary>
    internal static float EndTime(SimulationManager sim) => sim.orbitData[sim.orbitData.Count - 1].time;

    internal static void AssertNear(Vector3 expected, Vector3 actual, float tolerance = 0.01f) =>
        Assert.True(Vector3.Distance(expected, actual) < tolerance, $"expected {expected}, got {actual}");

    /// <summary>
    /// The slider value is set first, and the following frame applies the new time before anything
    /// is asserted.
    /// </summary>
    private static void Scrub(ExampleScene scene, float time)
    {
        scene.timeSlider.value = time;
        scene.Frame();
    }

    [Fact]
    public void ClickTogglesPlaybackWhichHaltsOnTheLastFrameAndRestartsFromStart()
    {
        // At speed 2, each frame of playback advances time by 2 × 1/60.
        ExampleScene scene = Started(sim => sim.playbackSpeed = 2f);
        SimulationManager sim = scene.simulation;

        // A click while the pointer is over a UI element must not toggle playback.
        EventSystem.current.pointerOverGameObject = true;
        scene.Frame(click: true);
        Assert.False(sim.isPlaybackMode);
        EventSystem.current.pointerOverGameObject = false;

        scene.Frame(click: true);
        Assert.True(sim.isPlaybackMode);
        // One step from -1 gives -1 + 2/60 ≈ -0.9667, which the label rounds to two decimals as
        // -0.97.
        Assert.Equal(-1f + 2f / 60f, sim.currentTime, 4);
        Assert.Equal("時間：-0.97秒", scene.timeText.text);

        while (sim.isPlaybackMode) scene.Frame();
        Assert.Equal(EndTime(sim), sim.currentTime);
        Assert.Equal(EndTime(sim), scene.timeSlider.value);

        // A click after the end restarts from startTime and steps once in the same frame, so time
        // is -1 + 2/60 again.
        scene.Frame(click: true);
        Assert.Equal(-1f + 2f / 60f, sim.currentTime, 4);
        scene.Frame(click: true);
        Assert.False(sim.isPlaybackMode);
    }

    [Fact]
    public void PausedSliderSetsTheTimeAndMovesTheBodies()
    {
        ExampleScene scene = Started();
        // Scrubbing while paused sets currentTime exactly to the slider value.
        Scrub(scene, -0.5f);

        List<OrbitCalculator.FrameData> frames = scene.simulation.orbitData;
        int i = frames.FindLastIndex(f => f.time <= -0.5f);
        // k is the fraction of the way from frame i to frame i + 1 at time -0.5. For example, k =
        // 0.25 means each body must sit a quarter of the way between the two frames' positions.
        float k = (-0.5f - frames[i].time) / (frames[i + 1].time - frames[i].time);
        Assert.Equal(-0.5f, scene.simulation.currentTime);
        AssertNear(Vector3.Lerp(frames[i].positionA, frames[i + 1].positionA, k), scene.bodyA.transform.position);
        AssertNear(Vector3.Lerp(frames[i].positionB, frames[i + 1].positionB, k), scene.bodyB.transform.position);
    }

    [Fact]
    public void EditingATrackedFieldRebuildsAndForceRefreshRewinds()
    {
        ExampleScene scene = Started();
        SimulationManager sim = scene.simulation;
        List<OrbitCalculator.FrameData> before = sim.orbitData;

        // Changing silenceTime alone does not trigger a rebuild: the same list instance survives
        // the frame.
        sim.silenceTime = 0.5f;
        scene.Frame();
        Assert.Same(before, sim.orbitData);

        // Changing startTime and massB does trigger one. The new table's count is rebound to the
        // compute shader, the slider range follows the new table, and time rewinds to the new
        // start.
        sim.startTime = -0.5f;
        sim.massB = 10f;
        scene.Frame();
        Assert.NotSame(before, sim.orbitData);
        Assert.Equal(sim.orbitData.Count, scene.waveGrid.waveCompute.values["dataCount"]);
        Assert.Equal(-0.5f, scene.timeSlider.minValue);
        Assert.Equal(EndTime(sim), scene.timeSlider.maxValue);
        Assert.Equal(-0.5f, sim.currentTime);

        Scrub(scene, 0f);
        // At time 0, the graph holds one point per frame whose time is at most 0.
        Assert.Equal(sim.orbitData.Count(f => f.time <= 0f), scene.graph.GetComponent<LineRenderer>().positionCount);

        // Time is 0 here after the scrub, so the -0.5 afterwards shows that ForceRefresh rewinds
        // to startTime on the next frame even though no field changed.
        sim.ForceRefresh();
        scene.Frame();
        Assert.Equal(-0.5f, sim.currentTime);
    }

    [Theory]
    [InlineData(0, 0, 30f, 30f, 1f)]
    [InlineData(1, 1, 1.4f, 1.4f, 5f)]
    [InlineData(0, 1, 10f, 1.4f, 2f)]
    public void PairTypePicksMergerLossContactFactorAndWaveBoost(int typeA, int typeB, float massA, float massB, float heightBoost)
    {
        // The last column is the expected boost to the wave height scale, which is 100 times it: 1
        // for two type-0 bodies, 5 for two type-1 bodies, 2 for a mixed pair.
        ExampleScene scene = Started(s =>
        {
            s.bodyTypeA = typeA; s.bodyTypeB = typeB; s.massA = massA; s.massB = massB; s.bhnsRocheFactor = 2f;
        });
        SimulationManager sim = scene.simulation;
        // Zero-spin radii are computed the same way the scene's table uses them, which is why the
        // tables can match exactly.
        float rA = sim.GetVisualRadius(massA, 0f, typeA), rB = sim.GetVisualRadius(massB, 0f, typeB);

        float loss = sim.mergerLossBHBH, factor = sim.contactFactorBHBH;
        // Same-type pairs use the simulation's fixed loss and contact factor. A mixed pair's
        // factor is the Roche distance divided by the radius sum, so contact happens at that
        // distance.
        if (typeA == 1 && typeB == 1) { loss = sim.mergerLossNSNS; factor = sim.contactFactorNSNS; }
        // BH-NS: the Roche distance 7 × 2.44 × (10 / 1.4)^0.333 × 2 ≈ 65.8 beats 1.2 × (20 + 7).
        if (typeA != typeB) { loss = sim.mergerLossBHNS; factor = 7f * 2.44f * Mathf.Pow(10f / 1.4f, 0.333f) * 2f / (rA + rB); }

        List<OrbitCalculator.FrameData> expected = OrbitCalculator.CalculateOrbit(massA, massB, rA, rB, sim.startTime,
            sim.orbitSpeedFactor, sim.orbitDistanceFactor, sim.timeStep, sim.silenceTime, loss, factor);
        // The scene's table must equal this direct call frame for frame.
        Assert.Equal(expected, sim.orbitData);
        Assert.Equal(100f * heightBoost, (float)scene.waveGrid.waveCompute.values["waveHeightScale"], 3);
    }

    [Fact]
    public void BodiesOrbitThenPlungeThenTheRemnantRingsDownAtTheOrigin()
    {
        // Body A is type 0 with mass 10, and body B is type 1 with mass 1.4.
        ExampleScene scene = Started(s => { s.bodyTypeB = 1; s.massA = 10f; s.massB = 1.4f; });
        SimulationManager sim = scene.simulation;
        Mesh meshB = scene.bodyB.GetComponent<MeshFilter>().mesh;

        Scrub(scene, -0.9f);
        Assert.True(scene.bodyA.activeSelf && scene.bodyB.activeSelf && !scene.bodyC.activeSelf);
        // Early in the inspiral, B's mesh is undeformed, with its top at 7 (1.4 × 5).
        Assert.Equal(7f, meshB.vertices.Max(v => v.y), 3);

        // In the plunge: closer than contact (about 1.22 × 27) and farther than half the remnant's radius.
        OrbitCalculator.FrameData plunge = sim.orbitData.Last(f =>
            f.time < 0f && Vector3.Distance(f.positionA, f.positionB) is > 11f and < 32f);
        // Scrubbing to that frame puts the pair inside the plunge.
        Scrub(scene, plunge.time);
        Assert.True(scene.bodyB.activeSelf && !scene.bodyC.activeSelf);
        // B is drawn more than 0.01 closer to the origin than the table's position for it.
        Assert.True(scene.bodyB.transform.position.magnitude < plunge.positionB.magnitude - 0.01f);
        // Stretched toward A, so thinner across: the front is kept out of A by the morpher.
        Assert.True(meshB.vertices.Max(v => Mathf.Sqrt(v.x * v.x + v.z * v.z)) < sim.displayRadiusB - 0.01f);

        Mesh meshC = scene.bodyC.GetComponent<MeshFilter>().mesh;
        // Just after merger only the remnant C is shown, at the origin. Its mesh still wobbles, so
        // its x and z extents differ.
        Scrub(scene, 0.02f);
        Assert.True(!scene.bodyA.activeSelf && !scene.bodyB.activeSelf && scene.bodyC.activeSelf);
        Assert.Equal(Vector3.zero, scene.bodyC.transform.position);
        float wobble = meshC.vertices.Max(v => v.x) - meshC.vertices.Max(v => v.z);
        Assert.True(Math.Abs(wobble) > 0.01f);

        // By the end, the ringdown has died out and C is round again at displayRadiusC.
        Scrub(scene, EndTime(sim));
        Assert.Equal(sim.displayRadiusC, meshC.vertices.Max(v => v.x), 3);
        Assert.Equal(sim.displayRadiusC, meshC.vertices.Max(v => v.z), 2);
    }

    [Fact]
    public void NeutronStarRemnantCollapsesToABlackHoleOnlyAtOrAboveMaxNSMass()
    {
        foreach (float maxNSMass in new[] { 2.5f, 3f })
        {
            ExampleScene scene = Started(s => { s.bodyTypeA = 1; s.bodyTypeB = 1; s.massA = 1.4f; s.massB = 1.4f; s.maxNSMass = maxNSMass; });
            SimulationManager sim = scene.simulation;
            // The merged mass is 2.8 × 0.95 = 2.66. A limit of 2.5 makes the remnant collapse,
            // while a limit of 3 keeps it type 1.
            float mergedMass = 2.8f * 0.95f;
            var renderer = scene.bodyC.GetComponent<MeshRenderer>();

            // Right after merger, both cases still show the type-1 material and a radius of 2.66 ×
            // 5 = 13.3.
            Scrub(scene, 0.02f);
            Assert.Same(scene.nsMaterial, renderer.sharedMaterial);
            Assert.Equal(mergedMass * 5f, sim.displayRadiusC, 3);

            // By 0.2 the collapse has happened if it is going to: the material, displayIsNSC and
            // the radius switch to type 0, with the radius taken from GetVisualRadius using A's
            // displayed spin.
            Scrub(scene, 0.2f);
            bool collapsed = maxNSMass <= mergedMass;
            Assert.Same(collapsed ? scene.mergerMaterial : scene.nsMaterial, renderer.sharedMaterial);
            Assert.Equal(collapsed ? 0f : 1f, sim.displayIsNSC);
            Assert.Equal(collapsed ? sim.GetVisualRadius(mergedMass, sim.displaySpinA, 0) : mergedMass * 5f, sim.displayRadiusC, 3);
        }
    }

    [Fact]
    public void ToggleFlagsDecideWhatIsDrawn()
    {
        // With the lens on, type-0 A's mesh is drawn and type-1 B's is hidden; turning the lens
        // off shows B.
        ExampleScene scene = Started(s => { s.bodyTypeB = 1; s.massB = 1.4f; });
        scene.Frame();
        Assert.True(scene.bodyA.GetComponent<MeshRenderer>().enabled);
        Assert.False(scene.bodyB.GetComponent<MeshRenderer>().enabled);

        scene.simulation.showLens = false;
        scene.Frame();
        Assert.True(scene.bodyB.GetComponent<MeshRenderer>().enabled);

        // With both lens and horizon off, neither body mesh is drawn, and showWave off hides the
        // wave grid's mesh.
        scene.simulation.showHorizon = false;
        scene.simulation.showWave = false;
        scene.Frame();
        Assert.False(scene.bodyA.GetComponent<MeshRenderer>().enabled || scene.bodyB.GetComponent<MeshRenderer>().enabled);
        Assert.False(scene.waveGrid.GetComponent<MeshRenderer>().enabled);
    }

    [Fact]
    public void ModeSwitchAndPlaybackFollowEachOther()
    {
        ExampleScene scene = Started();
        SimulationManager sim = scene.simulation;

        // Setting the switch starts playback at once, before any frame runs; the frame then steps
        // 1/60 at the default speed.
        scene.modeSwitch.value = 1f;
        Assert.True(sim.isPlaybackMode);
        scene.Frame();
        Assert.Equal(-1f + 1f / 60f, sim.currentTime, 4);

        // Clicks keep the switch in step with playback: pausing sets it to 0 and resuming sets it
        // back to 1.
        scene.Frame(click: true);
        Assert.Equal(0f, scene.modeSwitch.value);
        scene.Frame(click: true);
        Assert.Equal(1f, scene.modeSwitch.value);

        while (sim.isPlaybackMode) scene.Frame();
        // One more frame after playback ends brings the switch back to 0.
        scene.Frame();
        Assert.Equal(0f, scene.modeSwitch.value);

        scene.modeSwitch.value = 1f;
        // Once playback has ended, turning the switch on rewinds to startTime immediately.
        Assert.Equal(-1f, sim.currentTime);
        scene.modeSwitch.value = 0f;
        Assert.False(sim.isPlaybackMode);
    }

    [Fact]
    public void LensMaterialAndFeatureFollowTheBodiesAndTheLensSwitch()
    {
        ExampleScene scene = Started(s => s.spinA = 0.5f);
        SimulationManager sim = scene.simulation;
        Material lens = scene.lensMaterial;
        scene.Frame();

        Vector4 posA = lens.GetVector("_PosA");
        AssertNear(scene.bodyA.transform.position, new Vector3(posA.x, posA.y, posA.z));
        Assert.Equal(30f, lens.GetFloat("_MassA"));
        Assert.Equal(sim.GetVisualRadius(30f, 0.5f, 0), lens.GetFloat("_RadiusA"));
        Assert.Equal(0.5f, lens.GetFloat("_SpinA"));
        // The march step count is the camera's distance to the nearer body divided by 2, rounded
        // up, plus precisionBuffer. For example, a distance of 101 gives 51 + precisionBuffer.
        float nearest = Math.Min(Vector3.Distance(Camera.main.transform.position, scene.bodyA.transform.position),
                                 Vector3.Distance(Camera.main.transform.position, scene.bodyB.transform.position));
        Assert.Equal(Mathf.CeilToInt(nearest / 2f) + sim.precisionBuffer, lens.GetFloat("_MaxSteps"));
        Assert.Equal(1f, lens.GetFloat("_IsActive"));
        Assert.True(scene.lensFeature.isActive);

        scene.lensSwitch.value = 0f;
        scene.Frame();
        Assert.Equal(0f, lens.GetFloat("_IsActive"));
        Assert.False(scene.lensFeature.isActive);

        // Even with the lens off, the uniforms keep updating. After merger, slot A carries the
        // remnant C's radius and position, merge progress is 1, and B's mass is 0.
        Scrub(scene, 0.1f);
        Assert.Equal(1f, lens.GetFloat("_MergeProgress"));
        Assert.Equal(sim.displayRadiusC, lens.GetFloat("_RadiusA"));
        Assert.Equal(0f, lens.GetFloat("_MassB"));
        posA = lens.GetVector("_PosA");
        AssertNear(scene.bodyC.transform.position, new Vector3(posA.x, posA.y, posA.z));
    }

    [Fact]
    public void WaveGridBindsItsBuffersAndUniformsAndReadsTheResultBack()
    {
        var scene = new ExampleScene();
        // Resolution 10 builds a 10 × 10 grid of 100 vertices, with the first corner at (-500, 0,
        // -500).
        scene.waveGrid.resolution = 10;
        scene.Start();
        ComputeShader shader = scene.waveGrid.waveCompute;
        Mesh mesh = scene.waveGrid.GetComponent<MeshFilter>().mesh;

        Assert.Equal(100, mesh.vertices.Length);
        Assert.Equal(new Vector3(-500f, 0f, -500f), mesh.vertices[0]);
        Assert.Equal(100, shader.values["vertexCount"]);
        Assert.Equal(scene.simulation.orbitData.Count, shader.values["dataCount"]);
        Assert.Equal(-1f, shader.values["currentTime"]);
        Assert.Equal(1500f, shader.values["waveSpeed"]);

        // What the kernel writes into the buffers reaches the mesh on the next update.
        var written = Enumerable.Repeat(new Vector3(1f, 2f, 3f), 100).ToArray();
        ((ComputeBuffer)shader.values["vertices"]).SetData(written);
        ((ComputeBuffer)shader.values["colors"]).SetData(Enumerable.Repeat(Color.white, 100).ToArray());
        // The frame reads both buffers back into the mesh's vertices and colours.
        scene.Frame();
        Assert.Equal(written, mesh.vertices);
        Assert.Equal(Color.white, mesh.colors[99]);
    }

    [Fact]
    public void GraphDrawsTheWaveformUpToTheCurrentTime()
    {
        ExampleScene scene = Started();
        List<OrbitCalculator.FrameData> frames = scene.simulation.orbitData;
        LineRenderer line = scene.graph.GetComponent<LineRenderer>();
        // At startTime, only one point is drawn.
        scene.Frame();
        Assert.Equal(1, line.positionCount);

        Scrub(scene, EndTime(scene.simulation));
        // At the end, every frame has a point, spread in x from 0 to graphWidth.
        Assert.Equal(frames.Count, line.positionCount);
        Assert.Equal(0f, line.GetPosition(0).x);
        Assert.Equal(scene.graph.graphWidth, line.GetPosition(frames.Count - 1).x, 4);

        // The plotted value is strain × cos(2 × phase), scaled so the largest magnitude reaches
        // ±graphHeight / 2. For example, a frame at 0.3 of the peak's magnitude sits at 0.3 ×
        // graphHeight / 2.
        float[] waves = frames.Select(f => f.strain * Mathf.Cos(2f * f.phase)).ToArray();
        int peak = Array.IndexOf(waves, waves.OrderBy(w => -Math.Abs(w)).First());
        Assert.Equal(Math.Sign(waves[peak]) * scene.graph.graphHeight / 2f, line.GetPosition(peak).y, 4);
        Assert.Equal(waves[5] / Math.Abs(waves[peak]) * scene.graph.graphHeight / 2f, line.GetPosition(5).y, 4);
    }
}
