/*
 * Checks the table CalculateOrbit builds for two bodies of mass 30 and radius 60. Times rise
 * strictly from at or before startTime, one frame sits at the merger instant, and every later
 * frame holds both bodies at the origin.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class OrbitCalculatorTests
{
    [Fact]
    public void OrbitTableRunsFromInspiralThroughRingdownIntoSilence()
    {
        const float startTime = -1f;
        // The arguments are the two masses, then the two radii, then the start time, in the same
        // order the scene passes them.
        List<OrbitCalculator.FrameData> frames = OrbitCalculator.CalculateOrbit(30f, 30f, 60f, 60f, startTime);

        Assert.True(frames[0].time <= startTime);
        for (int i = 1; i < frames.Count; i++)
        {
            Assert.True(frames[i].time > frames[i - 1].time);
        }

        // The first frame past 0.001 must follow a frame within 0.001 of zero, so the table lands
        // on the merger instant itself.
        int merger = frames.FindIndex(f => f.time > 0.001f);
        Assert.True(merger > 0 && Mathf.Abs(frames[merger - 1].time) < 0.001f);
        // The bodies start farther apart than the sum of their radii, 60 + 60 = 120.
        Assert.True(Vector3.Distance(frames[0].positionA, frames[0].positionB) > 120f);

        // Ringdown: at the origin, strain decaying until it drops below 0.001, then the silent tail.
        int tail = frames.FindIndex(merger, f => f.strain == 0f);
        Assert.True(tail > merger + 1);
        for (int i = merger; i < frames.Count; i++)
        {
            Assert.Equal(Vector3.zero, frames[i].positionA);
            Assert.Equal(Vector3.zero, frames[i].positionB);
            if (i > merger && i < tail) Assert.True(frames[i].strain < frames[i - 1].strain);
        }
        Assert.True(frames[tail - 1].strain < 0.001f);
        Assert.All(frames.GetRange(tail, frames.Count - tail), f => Assert.Equal(0f, f.strain));
        // The tail lasts at least 0.08 of time: 0.1, less 0.02 of slack for frame spacing.
        Assert.True(frames[frames.Count - 1].time - frames[tail].time >= 0.1f - 0.02f);
    }
}
