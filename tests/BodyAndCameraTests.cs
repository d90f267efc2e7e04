/*
 * These are xUnit tests over ExampleScene. One test calls BHMorpher's morph, ringdown and reset
 * methods on body A and checks the resulting vertices. The other two drive CameraController
 * through its drag, scroll and click handlers, and through Touchscreen state read during Frame.
 * They check the camera's position and distance and the playback mode.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Xunit;

public class BodyAndCameraTests
{
    [Fact]
    public void MorpherShapesStarAndStretchedBodyKeepsTheSmallerOneOutAndRingsDown()
    {
        var scene = new ExampleScene();
        BHMorpher morpher = scene.bodyA.GetComponent<BHMorpher>();
        Mesh mesh = scene.bodyA.GetComponent<MeshFilter>().mesh;
        // This is the starting sphere of diameter 1, kept so the reset at the end can be checked
        // against it.
        Vector3[] unit = mesh.vertices;
        var other = new Vector3(8f, 0f, 0f);

        // The larger body of a BH-NS pair stays a sphere of its radius.
        morpher.UpdateMorph(10f, 5f, 30f, 1f, 1f, 1f, true, 0, 2f, 0.7f, other, 5f);
        Assert.All(mesh.vertices, v => Assert.Equal(10f, v.magnitude, 3));

        // Stretched: the front pole pulled out by 1 + progress × strength, the back pole kept.
        morpher.UpdateMorph(10f, 5f, 30f, 1f, 1f, 1f, false, 0, 2f, 0.7f, other, 5f);
        // The expected 30 is three times the radius of 10, while the back pole stays at -10.
        Assert.Equal(30f, mesh.vertices.Max(v => v.y), 3);
        Assert.Equal(-10f, mesh.vertices.Min(v => v.y), 3);

        // The smaller body is pushed out onto the other body's sphere.
        morpher.UpdateMorph(5f, 10f, 8f, 1f, 1f, 0f, true, 0, 0f, 0.7f, other, 10f);
        // Together these checks show that vertices end up on the sphere of radius 10 around (8, 0,
        // 0), not beyond it: none lies inside, and at least one lies on it.
        Assert.All(mesh.vertices, v => Assert.True(Vector3.Distance(v, other) > 10f - 0.001f));
        Assert.Contains(mesh.vertices, v => Mathf.Abs(Vector3.Distance(v, other) - 10f) < 0.001f);

        // Amplitude 50 scales x by 2 and y and z by 1/√2, around diameter 2R.
        morpher.UpdateRingdown(10f, 50f);
        // The sphere has diameter 20, so the largest x is 10 × 2 = 20 and the largest y is 10 / √2
        // ≈ 7.07. Since 2 × (1/√2)² = 1, the volume is kept.
        Assert.Equal(20f, mesh.vertices.Max(v => v.x), 3);
        Assert.Equal(10f / Mathf.Sqrt(2f), mesh.vertices.Max(v => v.y), 3);

        morpher.ResetMesh();
        // Vector3.Equals compares exactly, so the reset must give back the very same floats.
        Assert.Equal(unit, mesh.vertices);
    }

    /// <summary>
    /// An id of -1 is the id Unity's input module gives the left mouse button; 0 is the first
    /// touch.
    /// </summary>
    private static PointerEventData Pointer(int id = -1, float dx = 0f, float dy = 0f, float scroll = 0f, bool dragging = false) =>
        new PointerEventData(EventSystem.current) { pointerId = id, delta = new Vector2(dx, dy), scrollDelta = new Vector2(0f, scroll), dragging = dragging };

    /// <summary>
    /// This is the expected camera position: (0, 0, -distance) turned by pitch, then by yaw. For
    /// example, Orbit(20, 0, 150) is about (0, 51.30, -140.95).
    /// </summary>
    private static Vector3 Orbit(float pitch, float yaw, float distance) => Quaternion.Euler(pitch, yaw, 0f) * new Vector3(0f, 0f, -distance);

    [Fact]
    public void DragOrbitsScrollAndPinchZoomAndATapFlipsTheMode()
    {
        ExampleScene scene = SimulationTests.Started();
        CameraController controller = scene.cameraController;
        Transform camera = Camera.main.transform;
        SimulationTests.AssertNear(Orbit(20f, 0f, 150f), camera.position);
        SimulationTests.AssertNear(-camera.position.normalized, camera.rotation * new Vector3(0f, 0f, 1f));

        controller.OnDrag(Pointer(-1, dx: 10f));
        controller.OnDrag(Pointer(0, dx: 10f, dy: 10f));
        // The mouse drag and the touch drag together add 4° of yaw and take 1° off the starting
        // pitch of 20°.
        SimulationTests.AssertNear(Orbit(19f, 4f, 150f), camera.position);

        controller.OnScroll(Pointer(scroll: 1f));
        // The distance becomes 150 - 4.5 = 145.5.
        Assert.Equal(150f - 15f * 0.3f, controller.distance, 3);

        // The first two-finger frame sets the baseline; spreading by 100 then zooms in, and drags wait.
        Touchscreen.current.touches[0].press.isPressed = Touchscreen.current.touches[1].press.isPressed = true;
        Touchscreen.current.touches[0].position.value = new Vector2(100f, 100f);
        Touchscreen.current.touches[1].position.value = new Vector2(200f, 100f);
        scene.Frame();
        float before = controller.distance;
        Touchscreen.current.touches[1].position.value = new Vector2(300f, 100f);
        scene.Frame();
        // The gap between the fingers grew from 100 to 200 px, and the distance drops by 100 ×
        // before / 500, which is a fifth of it.
        Assert.Equal(before - 100f * before / 500f, controller.distance, 3);
        Vector3 pinched = camera.position;
        controller.OnDrag(Pointer(-1, dx: 50f));
        Assert.Equal(pinched, camera.position);
        Touchscreen.current.touches[0].press.isPressed = Touchscreen.current.touches[1].press.isPressed = false;
        // With both fingers lifted, one more frame ends the pinch before the clicks are tested.
        scene.Frame();

        controller.OnPointerClick(Pointer(dragging: true));
        Assert.False(scene.simulation.isPlaybackMode);
        controller.OnPointerClick(Pointer());
        Assert.True(scene.simulation.isPlaybackMode);
        Assert.Equal(1f, scene.modeSwitch.value);
    }

    [Fact]
    public void CameraKeepsPitchWithin89DegreesAndDistanceWithinItsLimits()
    {
        ExampleScene scene = SimulationTests.Started();
        CameraController controller = scene.cameraController;

        // A drag of 1000 in either direction overshoots the limit, so the pitch stops at ±89°. A
        // negative dy raises the pitch.
        controller.OnDrag(Pointer(-1, dy: -1000f));
        SimulationTests.AssertNear(Orbit(89f, 0f, 150f), Camera.main.transform.position);
        controller.OnDrag(Pointer(-1, dy: 1000f));
        SimulationTests.AssertNear(Orbit(-89f, 0f, 150f), Camera.main.transform.position);

        // Scrolls this large overshoot both limits, so the distance is clamped to minDistance and
        // then to maxDistance.
        controller.OnScroll(Pointer(scroll: 1000f));
        Assert.Equal(controller.minDistance, controller.distance);
        controller.OnScroll(Pointer(scroll: -100000f));
        Assert.Equal(controller.maxDistance, controller.distance);
    }
}
