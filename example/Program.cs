// The start: does MelonLoader's part (finds the mod through its assembly's registration, creates it, hands
// it its logger) and the game's part (one scene, frames of 1/90 s, a spear thrown at an enemy) with the
// stand-ins of stubs/.
using System;
using System.Reflection;
using Il2CppActiveRagdoll;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using MelonLoader;
using UnityEngine;

var info = Assembly.Load("ThrowAssist").GetCustomAttribute<MelonInfoAttribute>();
var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
mod.LoggerInstance = new MelonLogger.Instance(info.Name);
mod.OnInitializeMelon();
// As a user does in the settings file.
MelonPreferences.GetEntry<bool>("BetterThrowing", "Log").Value = true;

// The player's rig with its right hand, 1.5 m up.
var rig = new GameObject("Hexa4Rig");
var hand = Part("RightHand", rig, new Vector3(0f, 1.5f, 0f), new Vector3(0.1f, 0.1f, 0.1f), Vector3.zero)
    .gameObject.AddComponent<HVRHandGrabber>();

// An enemy 10 m ahead, 1.85 m tall.
var enemy = new GameObject("Enemy");
enemy.transform.position = new Vector3(0f, 0f, 10f);
var health = enemy.AddComponent<StickHealth>();
health.pelvisGo = Part("Pelvis", enemy, new Vector3(0f, 1f, 10f), new Vector3(0.3f, 1.1f, 0.3f), new Vector3(0f, -0.45f, 0f)).gameObject;
health.pelvisRb = health.pelvisGo.AddComponent<Rigidbody>();
health.pelvisRb.isKinematic = true;
health.upperChest = Part("UpperChest", enemy, new Vector3(0f, 1.35f, 10f), new Vector3(0.4f, 0.5f, 0.25f), Vector3.zero).transform;
health.jawBone = Part("Jaw", enemy, new Vector3(0f, 1.65f, 10f), new Vector3(0.25f, 0.4f, 0.25f), Vector3.zero).transform;

// A 2 m spear, held in the hand 0.4 m from its end.
var spear = Part("Spear", null, hand.transform.position, new Vector3(0.05f, 0.05f, 2f), new Vector3(0f, 0f, 0.6f))
    .gameObject.AddComponent<HVRGrabbable>();
var body = spear.gameObject.AddComponent<Rigidbody>();
body.isKinematic = true;
body.drag = 0.1f;
spear.IsBeingHeld = true;
spear.PrimaryGrabber = hand;

mod.OnSceneWasLoaded(1, "Arena");
const float dt = 1f / 90f;
for (int i = 0; i < 10; i++) Frame();

// Swing 8 degrees right of the enemy at 14 m/s; the held spear follows the hand.
Vector3 swing = Quaternion.AngleAxis(8f, Vector3.up) * new Vector3(0f, 0.05f, 1f).normalized * 14f;
for (int i = 0; i < 6; i++)
{
    hand.transform.position += swing * dt;
    spear.transform.position = hand.transform.position;
    Frame();
}

// The release, as the game does it.
spear.IsBeingHeld = false;
spear.PrimaryGrabber = null;
body.isKinematic = false;
body.velocity = swing;
spear.Released.Invoke(hand, spear);
Console.WriteLine("velocity at release: " + body.velocity + " m/s");

Vector3 head = health.jawBone.position;
float closest = float.MaxValue;
for (int i = 0; i < 135; i++)
{
    Vector3 from = body.position;
    Frame();
    if (i == 1) Console.WriteLine("velocity after the mod: " + body.velocity + " m/s");
    Vector3 path = body.position - from;
    float t = Mathf.Clamp01(Vector3.Dot(head - from, path) / Math.Max(path.sqrMagnitude, 1e-9f));
    closest = Math.Min(closest, (from + path * t - head).magnitude);
}
Console.WriteLine("closest pass to the head: " + closest.ToString("F2") + " m");

void Frame()
{
    Time.deltaTime = Time.unscaledDeltaTime = dt;
    Time.time += dt;
    Physics.Simulate(dt);
    mod.OnUpdate();
}

static BoxCollider Part(string name, GameObject parent, Vector3 position, Vector3 size, Vector3 center)
{
    var go = new GameObject(name);
    go.transform.position = position;
    if (parent != null) go.transform.parent = parent.transform;
    var box = go.AddComponent<BoxCollider>();
    box.size = size;
    box.center = center;
    return box;
}
