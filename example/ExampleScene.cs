/*
 * Builds a fixed scene of GameObjects in code and runs it the way Unity's player loop would. The
 * constructor sets the static input devices, the camera and the frame time. It creates every
 * object through Add, so each one is recorded in objects, and it hands the SimulationManager the
 * references an inspector would hold. Start then sends Start to each recorded object once, and
 * each Frame sends Update to each of them, both in creation order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

/// <summary>
/// The host's part: builds the objects and references an editor scene would hold, and runs Unity's
/// frame loop over them (Start once, then Update each frame at 1/60 s).
/// </summary>
public class ExampleScene
{
    public readonly SimulationManager simulation;
    public readonly GameObject bodyA, bodyB, bodyC;
    public readonly GravityWaveGrid waveGrid;
    public readonly WaveGraphRenderer graph;
    public readonly Slider timeSlider, modeSwitch, lensSwitch;
    public readonly TMPro.TMP_Text timeText;
    public readonly CameraController cameraController;
    public readonly Material lensMaterial, bhMaterial, nsMaterial, mergerMaterial;
    public readonly FullScreenPassRendererFeature lensFeature;

    /// <summary>
    /// Creation order is also message order. The Simulation gets its Update before the UI
    /// controller, whose Update copies isPlaybackMode onto the mode switch, so the switch already
    /// shows a mode change made in the same frame.
    /// </summary>
    private readonly List<GameObject> objects = new List<GameObject>();

    public ExampleScene()
    {
        // GameObject.all is shared by every scene in the process. Without clearing it,
        // FindFirstObjectByType, which UIController.Start relies on, could return the
        // SimulationManager of a scene built earlier.
        GameObject.ClearScene();
        Time.deltaTime = 1f / 60f;
        Mouse.current = new Mouse();
        Touchscreen.current = new Touchscreen();
        EventSystem.current = Add("EventSystem").AddComponent<EventSystem>();
        Camera.main = Add("Main Camera").AddComponent<Camera>();

        bhMaterial = new Material { name = "BH" };
        nsMaterial = new Material { name = "NS" };
        mergerMaterial = new Material { name = "Merger" };
        lensMaterial = new Material { name = "BlackHoleLens" };
        lensFeature = new FullScreenPassRendererFeature { passMaterial = lensMaterial };

        Mesh sphere = UnitSphere(16, 24);
        bodyA = Body("Body A", sphere, bhMaterial);
        bodyB = Body("Body B", sphere, bhMaterial);
        bodyC = Body("Body C", sphere, mergerMaterial);

        GameObject grid = Add("Wave Grid");
        grid.AddComponent<MeshFilter>();
        grid.AddComponent<MeshRenderer>();
        waveGrid = grid.AddComponent<GravityWaveGrid>();
        // The .compute file must lie beside the built program, or ReadAllText throws before the
        // scene is complete.
        waveGrid.waveCompute = new ComputeShader(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "GravityWave.compute")));

        GameObject graphObject = Add("Wave Graph");
        graphObject.AddComponent<LineRenderer>();
        graph = graphObject.AddComponent<WaveGraphRenderer>();

        timeSlider = Add("Time Slider").AddComponent<Slider>();
        timeText = Add("Time Text").AddComponent<TMPro.TextMeshProUGUI>();

        simulation = Add("Simulation").AddComponent<SimulationManager>();
        simulation.bodyA = bodyA;
        simulation.bodyB = bodyB;
        simulation.bodyC = bodyC;
        simulation.lensMaterial = lensMaterial;
        simulation.nsMaterial = nsMaterial;
        simulation.graphRenderer = graph;
        simulation.timeSlider = timeSlider;
        simulation.currentTimeText = timeText;
        simulation.waveGrid = waveGrid;
        simulation.lensFeature = lensFeature;

        modeSwitch = Add("Mode Switch").AddComponent<Slider>();
        // Its simulationManager stays null here, so its Start has to look the SimulationManager
        // up.
        Add("UI").AddComponent<UIController>().modeSwitchSlider = modeSwitch;

        lensSwitch = Add("Lens Switch").AddComponent<Slider>();
        // This is set before the listener is added, so the change from the slider's default of 0
        // to 1 does not call SetLensEffectActive.
        lensSwitch.value = 1f;
        lensSwitch.onValueChanged.AddListener(simulation.SetLensEffectActive);

        cameraController = Add("Camera Rig").AddComponent<CameraController>();
    }

    public void Start()
    {
        foreach (GameObject go in objects) go.SendMessage("Start");
    }

    /// <summary>One frame; a click lands in the scene, over no UI.</summary>
    public void Frame(bool click = false)
    {
        // Only this frame's Update calls see the press, because the flag is cleared after them.
        // The EventSystem's pointer flag stays false throughout.
        Mouse.current.leftButton.wasPressedThisFrame = click;
        foreach (GameObject go in objects) go.SendMessage("Update");
        Mouse.current.leftButton.wasPressedThisFrame = false;
    }

    private GameObject Add(string name)
    {
        var go = new GameObject(name);
        objects.Add(go);
        return go;
    }

    private GameObject Body(string name, Mesh mesh, Material material)
    {
        GameObject body = Add(name);
        // All three bodies get the same Mesh object.
        body.AddComponent<MeshFilter>().sharedMesh = mesh;
        body.AddComponent<MeshRenderer>().sharedMaterial = material;
        body.AddComponent<BHMorpher>();
        return body;
    }

    /// <summary>A sphere of diameter 1 around the origin, y from -0.5 to 0.5.</summary>
    private static Mesh UnitSphere(int rings, int segments)
    {
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        // Makes (rings + 1) × (segments + 1) vertices, with ring r at theta = π r / rings, so y
        // runs from -0.5 at r = 0 to 0.5 at r = rings. With 16 and 24 this gives 17 × 25 = 425
        // vertices, and column s = segments repeats s = 0 to close the seam.
        for (int r = 0; r <= rings; r++)
        {
            float theta = Mathf.PI * r / rings;
            for (int s = 0; s <= segments; s++)
            {
                float phi = 2f * Mathf.PI * s / segments;
                vertices.Add(new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), -Mathf.Cos(theta), Mathf.Sin(theta) * Mathf.Sin(phi)) * 0.5f);
                if (r < rings && s < segments)
                {
                    // Each quad made of vertex i, its neighbour along the ring and the two
                    // matching vertices on ring r + 1 becomes two triangles, giving 16 × 24 × 2 =
                    // 768 triangles.
                    int i = r * (segments + 1) + s;
                    triangles.AddRange(new[] { i, i + segments + 1, i + 1, i + 1, i + segments + 1, i + segments + 2 });
                }
            }
        }
        return new Mesh { vertices = vertices.ToArray(), triangles = triangles.ToArray() };
    }
}
