using System;

namespace ThrowAssist;

/// <summary>
/// Compensated-throw solver. Picks the launch velocity whose drag-corrected flight brings the
/// projectile onto the target.
///
/// Drag is modelled as a linear deceleration term (drag d, in 1/s), which gives closed-form
/// displacement per axis:
///
///     x(t) = vx0 * (1 - e^(-d t)) / d
///     y(t) = vy0 * (1 - e^(-d t)) / d - (g/d) * (t - (1 - e^(-d t)) / d)
///
/// With d -> 0 it reduces to the textbook lob:
///     vx0 = dx / T,  vy0 = dy / T + 0.5 * g * T
///
/// Only the math lives here, so it's unit-testable without the game assemblies.
/// </summary>
public static class Ballistics
{
    /// <summary>
    /// Solves the horizontal and vertical launch speeds and the time-to-target. The flight time is
    /// taken from the natural horizontal speed, clamped to [0.1, maxFlightTime].
    /// Returns false when the input is degenerate or the solved launch speed exceeds maxSpeed.
    /// </summary>
    public static bool Solve(
        float flatDist,          // horizontal target distance
        float heightDiff,        // target_y - thrower_y
        float naturalHorizontalSpeed,
        float gravity,           // ~9.81
        float drag,              // linear drag coefficient d
        float maxFlightTime,     // hard cap so a slow horizontal doesn't produce a hugely slow upward profile
        float maxSpeed,          // launch speed ceiling
        out float horizontalSpeed,
        out float verticalSpeed,
        out float flightTime)
    {
        horizontalSpeed = 0f;
        verticalSpeed = 0f;
        flightTime = 0f;
        // Guards the divisions by naturalHorizontalSpeed below; a non-positive gravity has no lob
        // solution.
        if (flatDist < 0.05f || naturalHorizontalSpeed <= 0.01f || gravity <= 0f)
            return false;

        // Pick the flight time such that the naturally-launched v0 covers flatDist.
        float T = flatDist / naturalHorizontalSpeed;
        // Flight time is clamped to [0.1, maxFlightTime]. For example, flatDist 10 at natural
        // speed 20 gives T = 0.5.
        if (T < 0.1f) T = 0.1f;
        if (T > maxFlightTime) T = maxFlightTime;
        flightTime = T;

        // Simple case: no drag, textbook lob.
        if (drag < 0.001f)
        {
            horizontalSpeed = flatDist / T;
            verticalSpeed = heightDiff / T + 0.5f * gravity * T;
        }
        else
        {
            // Rearranging heightDiff = vy0*D/d - (g/d)*(T - D/d) gives vy0 = (d*heightDiff +
            // g*T)/D - g/d, as used below.
            double e = Math.Exp(-drag * T);
            double D = 1.0 - e;                 // distance factor: x(T) = v0 * D / d
            // With drag >= 0.001 and T >= 0.1, D is at least about 0.0001. This keeps the
            // divisions by D finite.
            if (D < 0.0001) return false;

            double d = drag;
            // Solve for vx0 such that the drag-corrected horizontal displacement covers flatDist.
            horizontalSpeed = (float)(flatDist * d / D);

            // Vertical: position y(t) = vy0 * (1 - e^(-d t))/d - g*(t/d - (1 - e^(-d t))/d^2)
            //                       = vy0 * D/d - (g/d) * (t - D/d)        at t = T
            // Solve for vy0 such that y(T) = heightDiff.
            verticalSpeed = (float)((d * heightDiff + gravity * T) / D - gravity / d);
        }

        // The speeds stay filled in even when this returns false.
        float mag = (float)Math.Sqrt(horizontalSpeed * horizontalSpeed + verticalSpeed * verticalSpeed);
        return mag <= maxSpeed;
    }

    /// <summary>
    /// Looks for a flatter throw: starting from minHorizontalSpeed, raises the horizontal speed step by
    /// step until the launch angle is within maxExcessDeg of the straight line to the target, or the
    /// solve fails (e.g. the speed cap is hit). Returns the last successful solution.
    /// </summary>
    public static bool SolveStraight(
        float flatDist,
        float heightDiff,
        float minHorizontalSpeed,
        float gravity,
        float drag,
        float maxFlightTime,
        float maxSpeed,
        float maxExcessDeg,
        out float horizontalSpeed,
        out float verticalSpeed,
        out float flightTime)
    {
        horizontalSpeed = 0f;
        verticalSpeed = 0f;
        flightTime = 0f;
        if (flatDist < 0.05f || gravity <= 0f)
            return false;

        float lineAngle = (float)Math.Atan2(heightDiff, flatDist);
        float maxExcess = maxExcessDeg * MathF.PI / 180f;
        // The 0.1 floor gives the 1.25x growth a positive starting value.
        float speed = Math.Max(minHorizontalSpeed, 0.1f);

        float bestH = 0f, bestV = 0f, bestT = 0f;
        bool found = false;
        // After 14 tries the speed has grown by at most 1.25^13, about 18x.
        for (int i = 0; i < 14; i++)
        {
            // On failure the previous successful solution is kept and returned.
            if (!Solve(flatDist, heightDiff, speed, gravity, drag, maxFlightTime, maxSpeed,
                       out float h, out float v, out float t))
                break;

            bestH = h;
            bestV = v;
            bestT = t;
            found = true;

            // Only an angle above the straight line counts as excess. A launch below the line is
            // accepted.
            if ((float)Math.Atan2(v, h) - lineAngle <= maxExcess)
                break;

            // A faster horizontal speed shortens T and flattens the arc, until T reaches its 0.1
            // floor.
            speed *= 1.25f;
        }

        if (!found)
            return false;

        horizontalSpeed = bestH;
        verticalSpeed = bestV;
        flightTime = bestT;
        return true;
    }
}
