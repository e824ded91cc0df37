/*
 * Checks Ballistics.Solve and SolveStraight against hand-worked flights. From the calls, Solve
 * takes a horizontal distance, a height, a horizontal speed, gravity, linear drag, a longest
 * flight time and a top speed, and returns horizontal and vertical launch speeds and a flight
 * time. SolveStraight adds a largest launch angle in degrees.
 */
using System;
using Xunit;

namespace ThrowAssist.Tests;

public class BallisticsTests
{
    const float G = 9.81f;

    /// <summary>
    /// The launch angle above the horizontal, in degrees, for vertical speed v and horizontal speed
    /// h.
    /// </summary>
    static double Degrees(float v, float h) => Math.Atan2(v, h) * 180.0 / Math.PI;

    [Fact]
    public void Solve_WithoutDrag_IsTheTextbookLobWithItsFlightTimeClamped()
    {
        Assert.True(Ballistics.Solve(10f, 2f, 20f, G, 0f, 3f, 100f, out float h, out float v, out float t));
        Assert.Equal(0.5f, t, 4);
        Assert.Equal(20f, h, 3);
        Assert.Equal(2f / 0.5f + 0.5f * G * 0.5f, v, 3);

        // At 50 m/s, 1 m would take 0.02 s, which is raised to 0.1 s. At 1 m/s, 30 m would take 30
        // s, which is cut to the 3 s limit passed sixth.
        Ballistics.Solve(1f, 0f, 50f, G, 0f, 3f, 100f, out _, out _, out t);
        Assert.Equal(0.1f, t, 4);
        Ballistics.Solve(30f, 0f, 1f, G, 0f, 3f, 100f, out _, out _, out t);
        Assert.Equal(3f, t, 4);
    }

    [Fact]
    public void Solve_WithDrag_TheClosedFormFlightLandsOnTheTarget()
    {
        const float d = 0.8f;
        Assert.True(Ballistics.Solve(12f, 1.5f, 15f, G, d, 3f, 100f, out float h, out float v, out float t));
        // With linear drag d, the flight covers speed times (1 - e^(-d t)) / d across, and gravity
        // takes away g / d times (t - (1 - e^(-d t)) / d) in height.
        double decay = 1.0 - Math.Exp(-d * t);
        Assert.Equal(12.0, h * decay / d, 3);
        Assert.Equal(1.5, v * decay / d - G / d * (t - decay / d), 3);
    }

    [Fact]
    public void Solve_FailsOnDegenerateInputAndOverMaxSpeed_WithTheSpeedsStillFilled()
    {
        Assert.False(Ballistics.Solve(0.01f, 0f, 10f, G, 0f, 3f, 100f, out _, out _, out _));
        Assert.False(Ballistics.Solve(10f, 0f, 0f, G, 0f, 3f, 100f, out _, out _, out _));
        Assert.False(Ballistics.Solve(10f, 0f, 10f, 0f, 0f, 3f, 100f, out _, out _, out _));

        // The throw needs about 20.1 m/s (20 across, 2.45 up) against a top speed of 5, so it
        // fails, yet h and v still hold the solved speeds.
        Assert.False(Ballistics.Solve(10f, 0f, 20f, G, 0f, 3f, 5f, out float h, out float v, out _));
        Assert.Equal(20f, h, 3);
        Assert.Equal(0.5f * G * 0.5f, v, 3);
    }

    [Fact]
    public void SolveStraight_RaisesTheSpeedUntilTheArcFits_KeepsTheLastSuccess_FailsWhenTheFirstSolveFails()
    {
        // From 5 m/s a 20 m throw rises 65 degrees; the steps flatten it to within 8.
        Assert.True(Ballistics.SolveStraight(20f, 0f, 5f, G, 0f, 3f, 100f, 8f, out float h, out float v, out _));
        Assert.InRange(Degrees(v, h), 0.0, 8.0);

        // A 17 m/s cap stops the steps first: the last throw under it stays, steeper than 8 degrees.
        Assert.True(Ballistics.SolveStraight(20f, 0f, 5f, G, 0f, 3f, 17f, 8f, out h, out v, out _));
        Assert.InRange(Math.Sqrt(h * h + v * v), 0.0, 17.0);
        Assert.True(Degrees(v, h) > 8.0);

        // A starting speed of 30 is above the 17 cap, so the first Solve fails and the whole call
        // fails.
        Assert.False(Ballistics.SolveStraight(20f, 0f, 30f, G, 0f, 3f, 17f, 8f, out _, out _, out _));
    }
}
