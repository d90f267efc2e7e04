using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Draws the waveform, strain × cos(2 × phase) of each orbit frame against its time, on a
/// LineRenderer scaled to the graph's size, and shows it up to the current time.
/// </summary>
[RequireComponent(typeof(LineRenderer))]
public class WaveGraphRenderer : MonoBehaviour
{
    [Header("Graph Size")]
    public float graphWidth = 10f;
    public float graphHeight = 2f;

    private LineRenderer lineRenderer;
    private List<OrbitCalculator.FrameData> frames;
    private Vector3[] points;

    void Awake()
    {
        lineRenderer = GetComponent<LineRenderer>();
    }

    public void InitializeGraph(List<OrbitCalculator.FrameData> orbitData)
    {
        frames = orbitData;
        points = new Vector3[orbitData.Count];
        if (orbitData.Count == 0) return;

        float firstTime = orbitData[0].time;
        float duration = Mathf.Max(orbitData[orbitData.Count - 1].time - firstTime, 0.0001f);
        float peak = 0f;
        for (int i = 0; i < orbitData.Count; i++)
        {
            float wave = orbitData[i].strain * Mathf.Cos(2f * orbitData[i].phase);
            points[i] = new Vector3((orbitData[i].time - firstTime) / duration * graphWidth, wave, 0f);
            peak = Mathf.Max(peak, Mathf.Abs(wave));
        }

        // The largest swing reaches half the graph's height above or below its centre line.
        float yScale = peak > 0f ? graphHeight * 0.5f / peak : 0f;
        for (int i = 0; i < points.Length; i++)
        {
            points[i].y *= yScale;
        }
    }

    public void UpdateGraph(float currentTime)
    {
        if (frames == null) return;

        int shown = 0;
        while (shown < frames.Count && frames[shown].time <= currentTime) shown++;
        lineRenderer.positionCount = shown;
        lineRenderer.SetPositions(points);
    }
}
