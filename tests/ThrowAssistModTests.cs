/*
 * Runs the mod end to end on the stub engine. The load test creates the mod from its MelonInfo
 * registration and reads every preference default. The other tests build a World with humanoid
 * enemies, change preferences through World.Set, release the held item with body and hand
 * velocities, and step frames. They judge the result by the item's rigidbody velocity through
 * World.Turned, by how near the flight passes a transform through World.Closest, and by the
 * collider pairs that Physics.GetIgnoreCollision reports. Log text is searched after Console is
 * redirected.
 */
using System;
using System.IO;
using System.Reflection;
using Il2Cpp;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace ThrowAssist.Tests;

/// <summary>The mod as the loader and the game run it: settings, frames and releases.</summary>
public class ThrowAssistModTests
{
    static readonly Vector3 Ahead = new Vector3(0f, 0f, 10f);

    /// <summary>A throw at 14 m/s, 8 degrees right of the enemy ahead.</summary>
    static readonly Vector3 Swing = Quaternion.AngleAxis(8f, Vector3.up) * new Vector3(0f, 0.05f, 1f).normalized * 14f;

    static World WithEnemy()
    {
        var w = new World();
        w.Enemy(Ahead);
        return w;
    }

    /// <summary>
    /// Counts the occurrences of part: splitting "a[Throw]b[Throw]" on "[Throw]" gives three
    /// pieces, so the count is 2.
    /// </summary>
    static int Count(string text, string part) => text.Split(part).Length - 1;

    [Fact]
    public void Load_TheRegistrationCreatesTheModWhichMakesItsSettingsAndLogsItsLoad()
    {
        // Builds the mod as the loader would, from the type its MelonInfo attribute names, with a
        // logger set before OnInitializeMelon.
        var assembly = typeof(ThrowAssistMod).Assembly;
        Assert.NotNull(assembly.GetCustomAttribute<MelonGameAttribute>());
        var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
        var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        var log = new StringWriter();
        // Console is redirected before initialisation so that the load line can be searched
        // afterwards.
        Console.SetOut(log);
        mod.LoggerInstance = new MelonLogger.Instance(info.Name);
        mod.OnInitializeMelon();

        Assert.Contains("BetterThrowing 1.9.1", log.ToString());
        var defaults = new (string, object)[]
        {
            ("Enabled", true), ("AssistLevel", 4), ("Strength", 1f), ("MaxAngle", 35f), ("MaxDistance", 20f),
            ("MinThrowSpeed", 3f), ("HandThrowSpeed", 2.5f), ("TipMinSpeed", 6f), ("HeadChance", 25f),
            ("MinAimSpeed", 8f), ("MaxSpeed", 30f), ("AimAtHead", true), ("BladeFirst", true), ("Arc", 8f),
            ("IgnoreUnconscious", false), ("Log", false), ("AssistRagdolls", true), ("KnifeAssist", true),
        };
        foreach (var (id, value) in defaults)
        {
            // The getter's type parameter follows the type of the boxed default. Assert.Equal on
            // objects compares with Equals, so 4 must be read as an int and 1f as a float, or the
            // check fails.
            object actual = value switch
            {
                bool => MelonPreferences.GetEntry<bool>("BetterThrowing", id).Value,
                int => MelonPreferences.GetEntry<int>("BetterThrowing", id).Value,
                _ => MelonPreferences.GetEntry<float>("BetterThrowing", id).Value,
            };
            Assert.Equal(value, actual);
        }
    }

    [Fact]
    public void Settings_AssistLevelPresetsAgainstManualStrength()
    {
        // 40 degrees off: level 1 (25 degrees) leaves it, level 3 (50 degrees) turns it.
        Vector3 wide = Quaternion.AngleAxis(40f, Vector3.up) * Vector3.forward * 14f;
        var w = WithEnemy();
        World.Set("AssistLevel", 1);
        Assert.False(World.Turned(wide, w.Throw(wide)));
        w = WithEnemy();
        World.Set("AssistLevel", 3);
        Assert.True(World.Turned(wide, w.Throw(wide)));

        // Level 0: Strength 0.5 goes halfway from the body's velocity to the full aim.
        w = WithEnemy();
        World.Set("AssistLevel", 0);
        Vector3 full = w.Throw(Swing);
        w = WithEnemy();
        World.Set("AssistLevel", 0);
        World.Set("Strength", 0.5f);
        Vector3 half = w.Throw(Swing);
        // Left alone for two physics steps, the item only gains gravity. At Strength 0.5 the
        // result must be the midpoint between that and the full-strength velocity, within 0.01
        // m/s.
        Vector3 body = Swing + Physics.gravity * (2f * World.Dt);
        Assert.True((half - (body + full) * 0.5f).magnitude < 0.01f);
    }

    [Theory]
    [InlineData("dead")]
    [InlineData("held")]
    [InlineData("bodiless")]
    [InlineData("player")]
    [InlineData("short")]
    [InlineData("near")]
    [InlineData("far")]
    [InlineData("aside")]
    [InlineData("unconscious")]
    public void Targets_NoneOfTheseIsThrownAt(string kind)
    {
        var w = new World();
        // "near" puts the enemy 1.6 m ahead and "aside" puts it 10 m along x, at right angles to
        // the throw; every other kind keeps it 10 m ahead.
        var h = w.Enemy(kind == "near" ? new Vector3(0f, 0f, 1.6f) : kind == "aside" ? new Vector3(10f, 0f, 0f) : Ahead,
            kind == "player" ? "PlayerBody" : "Enemy");
        switch (kind)
        {
            case "dead": h.isDead = true; break;
            case "held": h.isBeingHeld = true; break;
            case "bodiless": h.pelvisGo = null; h.upperChest = null; h.jawBone = null; break;
            case "short":
                // Every box of the rig shrinks to 0.2 m about its own bone.
                foreach (var box in h.GetComponentsInChildren<BoxCollider>()) (box.size, box.center) = (new Vector3(0.2f, 0.2f, 0.2f), Vector3.zero);
                break;
            // The enemy 10 m away lies beyond a MaxDistance of 5.
            case "far": World.Set("MaxDistance", 5f); break;
            // Being unconscious only rules the enemy out with IgnoreUnconscious on, since its
            // default is false.
            case "unconscious": h.isUnconscious = true; World.Set("IgnoreUnconscious", true); break;
        }
        Assert.False(World.Turned(Swing, w.Throw(Swing)));
    }

    [Fact]
    public void Targets_TheOneNearestInAngleIsTaken()
    {
        var w = new World();
        var farther = w.Enemy(new Vector3(0f, 0f, 12f));
        // The nearer enemy is 5 m away but about 33 degrees from the swing, while the one 12 m
        // away is about 8 degrees off, so the angle outweighs the distance.
        w.Enemy(Quaternion.AngleAxis(-25f, Vector3.up) * new Vector3(0f, 0f, 5f));
        w.Throw(Swing);
        Assert.True(w.Closest(farther.jawBone) < 0.3f);
    }

    [Theory]
    [InlineData(true, true, 1.65f)]
    [InlineData(false, true, 1.35f)]
    [InlineData(false, false, 1.9f)]
    public void Targets_AimAtTheJawElseTheUpperChestElseAboveThePelvis(bool aimAtHead, bool chest, float height)
    {
        var w = new World();
        var h = w.Enemy(Ahead);
        if (!chest) h.upperChest = null;
        World.Set("AimAtHead", aimAtHead);
        // HeadChance 0 keeps chance out of the choice, so each case must aim at one fixed height.
        World.Set("HeadChance", 0f);
        // The mark stands at the expected aim point, and the flight must pass within 0.1 m of it.
        var mark = new GameObject("Mark").transform;
        mark.position = Ahead + Vector3.up * height;
        w.Throw(Swing);
        Assert.True(w.Closest(mark) < 0.1f);
    }

    [Fact]
    public void ThrowDetection_ASlowBodyIsAThrowAlongTheHandOnlyWhenTheHandWasFast()
    {
        // The body is let go slowly backwards; the fast hand's direction finds the enemy.
        var w = new World();
        var enemy = w.Enemy(Ahead);
        w.Throw(Swing, -Vector3.forward);
        Assert.True(w.Closest(enemy.jawBone) < 0.3f);

        w = WithEnemy();
        // A hand at a tenth of the swing moves at 1.4 m/s, below the 2.5 m/s HandThrowSpeed
        // default, so the slow backwards body is left alone.
        Assert.False(World.Turned(-Vector3.forward, w.Throw(Swing * 0.1f, -Vector3.forward)));
    }

    [Fact]
    public void ThrowDetection_ReGrabbedOrStillKinematicAfterHalfASecond_IsDropped()
    {
        var w = WithEnemy();
        w.Hold(Swing);
        w.Release(Swing);
        // The item is grabbed again one frame after release and then let go, and the first release
        // must not be assisted.
        w.Item.IsBeingHeld = true;
        w.Frames(1);
        w.Item.IsBeingHeld = false;
        w.Frames(3);
        Assert.False(World.Turned(Swing, w.Body.velocity));

        w = WithEnemy();
        w.Hold(Swing);
        w.Release(Swing);
        // The item is kept kinematic for 46 frames, past half a second, before it gets the swing,
        // which is then too late to count as the throw.
        w.Body.isKinematic = true;
        w.Frames(46);
        w.Body.isKinematic = false;
        w.Body.velocity = Swing;
        w.Frames(3);
        Assert.False(World.Turned(Swing, w.Body.velocity));
    }

    [Fact]
    public void AssistedThrow_LandsOnTheHeadDespiteDragAndIsLoggedOnce()
    {
        var w = new World();
        var enemy = w.Enemy(Ahead);
        World.Set("Log", true);
        // A drag of 1.5 bends the flight, yet the throw must still pass within 0.3 m of the jaw.
        w.Body.drag = 1.5f;
        w.Throw(Swing);
        Assert.True(w.Closest(enemy.jawBone) < 0.3f);
        Assert.Equal(1, Count(w.Log.ToString(), "[Throw]"));
    }

    [Fact]
    public void MovingTarget_TheAimLeadsByThePelvisVelocityTimesTheFlightTime()
    {
        var w = new World();
        var enemy = w.Enemy(Ahead);
        var walk = new Vector3(3f, 0f, 0f);
        enemy.pelvisRb.velocity = walk;
        w.Throw(Swing);
        // The walk is passed so that the distance is measured to the jaw as it moves 3 m/s along
        // x.
        Assert.True(w.Closest(enemy.jawBone, walk) < 0.3f);
    }

    [Fact]
    public void MaxSpeed_AThrowThatNeedsMoreIsLeftAsReleased()
    {
        var w = WithEnemy();
        // The test expects the aimed throw to need more than the 10 m/s cap, so the swing must
        // stay as released.
        World.Set("MaxSpeed", 10f);
        Assert.False(World.Turned(Swing, w.Throw(Swing)));
    }

    [Fact]
    public void Reassert_AVelocityUndoneInTheNextFramesIsSetAgain()
    {
        var w = WithEnemy();
        Vector3 applied = w.Throw(Swing);
        // The assist is undone by hand, and one frame later the applied velocity must be back
        // within 1e-4 m/s; with Log at its default of false, no throw line is written.
        w.Body.velocity = Swing;
        w.Frames(1);
        Assert.True((w.Body.velocity - applied).magnitude < 1e-4f);
        Assert.DoesNotContain("[Throw]", w.Log.ToString());
    }

    [Theory]
    [InlineData("Spear", null, true, 14f, true)]
    [InlineData("Knife", "Combat Knife", true, 14f, true)]
    [InlineData("Knife", "Combat Knife", false, 14f, false)]
    [InlineData("Spear", null, true, 4f, false)]
    public void BladeFirst_SpearsAndCombatKnivesTurnTipFirstWithNoTarget(string item, string weapon, bool knifeAssist, float speed, bool turned)
    {
        var w = new World(item);
        // The item is marked as a combat knife only through the name of its MeleeWeaponWrapper's
        // weapon asset.
        if (weapon != null) w.Item.gameObject.AddComponent<MeleeWeaponWrapper>().meleeWeaponSO = new ScriptableObject { name = weapon };
        World.Set("KnifeAssist", knifeAssist);
        // The item is released 30 degrees off its forward axis; at 4 m/s the spear is under the 6
        // m/s TipMinSpeed default and must stay as it is.
        w.Throw(Quaternion.AngleAxis(30f, Vector3.up) * Vector3.forward * speed);
        w.Frames(1);
        // Thrown 30 degrees off its length; turned, it lies within a few degrees of the flight.
        Assert.Equal(turned, Vector3.Angle(w.Item.transform.TransformDirection(Vector3.forward), w.Body.velocity) < 10f);
    }

    [Fact]
    public void BladeFirst_InFlightTheTipLockSteersTheTipBackOntoTheVelocity()
    {
        var w = new World();
        w.Throw(Swing);
        w.Frames(1);
        // The item is turned 30 degrees off its flight after the first frame, and within 30 frames
        // the tip must be back within 5 degrees.
        w.Body.rotation = Quaternion.AngleAxis(30f, Vector3.up) * w.Body.rotation;
        w.Frames(30);
        Assert.True(Vector3.Angle(w.Item.transform.TransformDirection(Vector3.forward), w.Body.velocity) < 5f);
    }

    [Fact]
    public void CleanRelease_ItemAndHandCollidersNearTheHandMissEachOtherUntilApartOrAQuarterSecond()
    {
        var w = new World();
        // A torso box on the hand's root shows that only colliders near the hand are ignored.
        var torso = World.Box("Torso", w.Hand.transform.root.gameObject, new Vector3(0f, 1f, -0.3f), new Vector3(0.4f, 0.6f, 0.3f));
        var item = w.Item.GetComponent<BoxCollider>();
        var hand = w.Hand.GetComponent<BoxCollider>();
        w.Hold(Swing);
        w.Release(Swing);
        Assert.True(Physics.GetIgnoreCollision(item, hand));
        Assert.False(Physics.GetIgnoreCollision(item, torso));
        // Nine frames of the 14 m/s flight carry the item clear of the hand, after which the pair
        // collides again.
        w.Frames(9);
        Assert.False(Physics.GetIgnoreCollision(item, hand));

        // Let go in place and kept there: the pair collides again after 0.25 s.
        w = new World();
        item = w.Item.GetComponent<BoxCollider>();
        hand = w.Hand.GetComponent<BoxCollider>();
        w.Hold(Vector3.zero);
        w.Release(Vector3.zero);
        w.Body.isKinematic = true;
        // Held still by isKinematic, the item stays at the hand, so only the time limit can end
        // the pair: it is still ignored after 20 frames and ended by 23, so a quarter second falls
        // between them.
        w.Frames(20);
        Assert.True(Physics.GetIgnoreCollision(item, hand));
        w.Frames(3);
        Assert.False(Physics.GetIgnoreCollision(item, hand));
    }

    [Fact]
    public void EnabledOff_NoAssistButIgnoredPairsStillExpire()
    {
        var w = WithEnemy();
        w.Frames(1);
        World.Set("Enabled", false);
        w.Hold(Swing);
        w.Release(Swing);
        var item = w.Item.GetComponent<BoxCollider>();
        var hand = w.Hand.GetComponent<BoxCollider>();
        Assert.True(Physics.GetIgnoreCollision(item, hand));
        // Thirty frames outlast the quarter second, so the pair expires even with Enabled off.
        w.Frames(30);
        Assert.False(Physics.GetIgnoreCollision(item, hand));
        Assert.False(World.Turned(Swing, w.Body.velocity));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AssistRagdolls_DecidesWhetherAThrownEnemyBodyIsAssisted(bool assistRagdolls)
    {
        var w = WithEnemy();
        var dummy = w.Enemy(new Vector3(0f, 0f, -3f), "Dummy");
        dummy.isBeingHeld = true;
        // The held dummy's pelvis becomes the thrown item, while the enemy ahead stays the target.
        w.Item = dummy.pelvisGo.AddComponent<Il2CppHurricaneVR.Framework.Core.HVRGrabbable>();
        World.Set("AssistRagdolls", assistRagdolls);
        Assert.Equal(assistRagdolls, World.Turned(Swing, w.Throw(Swing)));
    }

    [Fact]
    public void SceneChange_AThrowRightAfterItFindsNoOldTarget()
    {
        var w = WithEnemy();
        w.Frames(1);
        // Loading a scene after a frame must drop the enemy that was found before it.
        w.Mod.OnSceneWasLoaded(2, "Next");
        Assert.False(World.Turned(Swing, w.Throw(Swing)));
    }

    [Fact]
    public void Hooking_AGrabbableIsHookedAtTheNextScan()
    {
        var w = WithEnemy();
        w.Frames(1);
        w.NewItem("Javelin");
        Assert.False(World.Turned(Swing, w.Throw(Swing)));
        // 180 frames are taken to reach the next scan, after which the javelin's release is
        // assisted.
        w.Frames(180);
        Assert.True(World.Turned(Swing, w.Throw(Swing)));
    }

    /// <summary>A console whose writes of throw lines fail.</summary>
    sealed class FailingConsole : StringWriter
    {
        public override void WriteLine(string value)
        {
            // Only throw lines fail, so the fault arises while a throw is being handled and other
            // logging keeps working.
            if (value.Contains("[Throw]")) throw new IOException("console lost");
            base.WriteLine(value);
        }
    }

    [Fact]
    public void Errors_AFaultWhileHandlingAThrowIsLoggedOnceAndTheGameGoesOn()
    {
        var w = WithEnemy();
        World.Set("Log", true);
        var console = new FailingConsole();
        Console.SetOut(console);
        w.Throw(Swing);
        w.Throw(Swing);
        w.Frames(10);
        // Two failing throws and ten further frames must give a single [ERROR] line, and any
        // exception that escaped would fail the test.
        Assert.Equal(1, Count(console.ToString(), "[ERROR]"));
    }
}
