using System;
using System.Collections.Generic;
using Il2CppActiveRagdoll;
using UnityEngine;

namespace ThrowAssist;

/// <summary>A living character that can be thrown at.</summary>
internal sealed class ThrowTarget
{
    public StickHealth Health;
    public string Name;
}

/// <summary>
/// Every throw target in the level: any living character that isn't dead, isn't being held,
/// has a body, isn't the player, and is tall enough to not be a prop.
/// </summary>
internal static class TargetScan
{
    const float MinHeight = 1f;

    public static List<ThrowTarget> Scan()
    {
        var result = new List<ThrowTarget>();
        StickHealth[] all;
        // If the scene query throws, the result is an empty target list.
        try { all = UnityEngine.Object.FindObjectsOfType<StickHealth>(); } catch { return result; }

        foreach (var h in all)
        {
            if (h == null || h.isDead || h.isBeingHeld) continue;
            // At least one of these bones must exist to count as a body.
            if (h.pelvisGo == null && h.upperChest == null && h.jawBone == null) continue;

            var root = h.transform.root;
            string rootName = root != null ? root.name : string.Empty;
            // Rigs whose root name marks the player are never targets.
            if (rootName.Contains("Hexa4Rig") || rootName.Contains("Player")) continue;
            if (Height(h.gameObject) < MinHeight) continue;

            result.Add(new ThrowTarget { Health = h, Name = rootName });
        }
        return result;
    }

    /// <summary>Overall height of everything under go, used to drop props and scenery.</summary>
    static float Height(GameObject go)
    {
        Collider[] cs;
        // A failed lookup gives height 0, which drops the target.
        try { cs = go.GetComponentsInChildren<Collider>(); } catch { return 0f; }

        // With no usable colliders, high stays below low and the height is 0.
        float low = float.MaxValue, high = float.MinValue;
        foreach (var c in cs)
        {
            if (c == null) continue;
            var b = c.bounds;
            // Zero-size bounds are skipped so they don't stretch the span.
            if (b.size.sqrMagnitude <= 0f) continue;
            if (b.min.y < low) low = b.min.y;
            if (b.max.y > high) high = b.max.y;
        }
        return high > low ? high - low : 0f;
    }
}
