/*
 * Runs the example scene from the command line. Arguments of the form name=value set
 * SimulationManager fields, then a click starts playback. Frames then run until playback stops by
 * itself, printing every fifth frame and the last one.
 */
using System;
using System.Globalization;
using System.Reflection;
using UnityEngine;

// Each name=value sets a public field of SimulationManager, as the inspector would.
var scene = new ExampleScene();
foreach (string arg in args)
{
    string[] pair = arg.Split('=', 2);
    // The split is made at the first = only, so any later = stays in the value; an argument with
    // no = fails like an unknown name.
    FieldInfo field = pair.Length == 2 ? typeof(SimulationManager).GetField(pair[0]) : null;
    if (field == null)
    {
        Console.Error.WriteLine($"Not a SimulationManager field: {arg}");
        return 1;
    }
    // The invariant culture is used, so decimals must be written with a dot.
    field.SetValue(scene.simulation, Convert.ChangeType(pair[1], field.FieldType, CultureInfo.InvariantCulture));
}

scene.Start();
scene.Frame(click: true);
for (int frame = 1; scene.simulation.isPlaybackMode; frame++)
{
    scene.Frame();
    if (frame % 5 == 0 || !scene.simulation.isPlaybackMode) Print(scene);
}
return 0;

static void Print(ExampleScene scene)
{
    SimulationManager sim = scene.simulation;
    Console.Write(scene.timeText.text);
    foreach (GameObject body in new[] { scene.bodyA, scene.bodyB, scene.bodyC })
    {
        bool shown = body.activeSelf && body.GetComponent<MeshRenderer>().enabled;
        Console.Write($"  {body.name} {body.transform.position} {(shown ? "shown" : "hidden")}");
    }
    Console.WriteLine($"  radii A {sim.displayRadiusA:F1} B {sim.displayRadiusB:F1} C {sim.displayRadiusC:F1}");
}
