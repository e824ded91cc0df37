using System;
using System.IO;
using Il2CppActiveRagdoll;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using MelonLoader;
using UnityEngine;
using Xunit;

// The engine, the loader's preferences and the console are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ThrowAssist.Tests;

/// <summary>
/// A fresh scene with the player's hand at (0, 1.5, 0) holding a 2 m item along +z, and the mod loaded
/// into it as the loader does; frames run as the game runs them.
/// </summary>
internal sealed class World
{
    public const float Dt = 1f / 90f;
    public readonly ThrowAssistMod Mod = new ThrowAssistMod();
    public readonly StringWriter Log = new StringWriter();
    public readonly HVRHandGrabber Hand;
    public HVRGrabbable Item;

    public World(string item = "Spear")
    {
        foreach (var go in UnityEngine.Object.FindObjectsOfType<GameObject>()) UnityEngine.Object.Destroy(go);
        Console.SetOut(Log);
        Mod.LoggerInstance = new MelonLogger.Instance("BetterThrowing");
        Mod.OnInitializeMelon();
        Hand = Box("Hand", new GameObject("Hexa4Rig"), new Vector3(0f, 1.5f, 0f), new Vector3(0.1f, 0.1f, 0.1f))
            .gameObject.AddComponent<HVRHandGrabber>();
        NewItem(item);
    }

    public Rigidbody Body => Item.Rigidbody;

    public static void Set<T>(string identifier, T value) =>
        MelonPreferences.GetEntry<T>("BetterThrowing", identifier).Value = value;

    /// <summary>True when the horizontal velocity is no longer the released one.</summary>
    public static bool Turned(Vector3 released, Vector3 velocity) =>
        MathF.Abs(velocity.x - released.x) + MathF.Abs(velocity.z - released.z) > 0.01f;

    public static BoxCollider Box(string name, GameObject parent, Vector3 position, Vector3 size, Vector3 center = default)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        if (parent != null) go.transform.parent = parent.transform;
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = center;
        return box;
    }

    public HVRGrabbable NewItem(string name)
    {
        var box = Box(name, null, Hand.transform.position, new Vector3(0.05f, 0.05f, 2f), new Vector3(0f, 0f, 0.6f));
        box.gameObject.AddComponent<Rigidbody>().isKinematic = true;
        return Item = box.gameObject.AddComponent<HVRGrabbable>();
    }

    /// <summary>A 1.85 m enemy: pelvis 1 m up (its box reaching the feet), upper chest 1.35 m, jaw 1.65 m.</summary>
    public StickHealth Enemy(Vector3 feet, string name = "Enemy")
    {
        var root = new GameObject(name);
        root.transform.position = feet;
        var h = root.AddComponent<StickHealth>();
        h.pelvisGo = Box("Pelvis", root, feet + new Vector3(0f, 1f, 0f), new Vector3(0.3f, 1.1f, 0.3f), new Vector3(0f, -0.45f, 0f)).gameObject;
        h.pelvisRb = h.pelvisGo.AddComponent<Rigidbody>();
        h.pelvisRb.isKinematic = true;
        h.upperChest = Box("UpperChest", root, feet + new Vector3(0f, 1.35f, 0f), new Vector3(0.4f, 0.5f, 0.25f)).transform;
        h.jawBone = Box("Jaw", root, feet + new Vector3(0f, 1.65f, 0f), new Vector3(0.25f, 0.4f, 0.25f)).transform;
        return h;
    }

    public void Frames(int n)
    {
        for (int i = 0; i < n; i++)
        {
            Time.deltaTime = Time.unscaledDeltaTime = Dt;
            Time.time += Dt;
            Physics.Simulate(Dt);
            Mod.OnUpdate();
        }
    }

    /// <summary>Holds the item at the hand for 4 frames while the hand moves at velocity.</summary>
    public void Hold(Vector3 velocity)
    {
        Item.IsBeingHeld = true;
        Item.PrimaryGrabber = Hand;
        Body.isKinematic = true;
        for (int i = 0; i < 4; i++)
        {
            Hand.transform.position += velocity * Dt;
            Item.transform.position = Hand.transform.position;
            Frames(1);
        }
    }

    public void Release(Vector3 velocity)
    {
        Item.IsBeingHeld = false;
        Item.PrimaryGrabber = null;
        Body.isKinematic = false;
        Body.velocity = velocity;
        Item.Released.Invoke(Hand, Item);
    }

    /// <summary>Swings and releases the item; returns its velocity 2 frames on, once the mod has acted.</summary>
    public Vector3 Throw(Vector3 handVelocity, Vector3? bodyVelocity = null)
    {
        Hold(handVelocity);
        Release(bodyVelocity ?? handVelocity);
        Frames(2);
        return Body.velocity;
    }

    /// <summary>Runs a second of flight, the point's root moving at pointVelocity; returns how near the item's path comes to the point.</summary>
    public float Closest(Transform point, Vector3 pointVelocity = default)
    {
        float closest = float.MaxValue;
        for (int i = 0; i < 90; i++)
        {
            Vector3 from = Body.position;
            point.root.position += pointVelocity * Dt;
            Frames(1);
            Vector3 path = Body.position - from, p = point.position;
            float t = Mathf.Clamp01(Vector3.Dot(p - from, path) / MathF.Max(path.sqrMagnitude, 1e-9f));
            closest = MathF.Min(closest, (from + path * t - p).magnitude);
        }
        return closest;
    }
}
