/*
 * Corrects thrown items and grabbed ragdolls towards the best enemy in front of the throw.
 * OnUpdate rescans targets and subscribes to every grabbable's Released event every two seconds,
 * and records each held item's hand velocity every frame. A release queues a PendingThrow, and
 * ProcessPending then waits until the grab no longer holds the body. At that point it picks a
 * target, solves a ballistic velocity and blends it in, then re-asserts that velocity for a few
 * frames. Spears and knives are also rotated tip-first and steered by TipLock entries for the rest
 * of the flight, and hand colliders are briefly ignored so the releasing hand does not knock the
 * item off course.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using UnityEngine.Events;
using Il2Cpp;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using Il2CppActiveRagdoll;

[assembly: MelonInfo(typeof(ThrowAssist.ThrowAssistMod), "BetterThrowing", "1.9.1", "ThrowAssist")]
[assembly: MelonGame]

namespace ThrowAssist
{
    /// <summary>
    /// Throw only. Nothing is changed while an item is held, and a released item
    /// flies exactly as released unless it is a throw towards a target.
    ///
    /// When a throw is detected, the release velocity is turned towards the target body.
    /// No magnet, no telekinesis: the object carries on on its own.
    ///
    /// Hook: HVRGrabbable.Released.
    /// Targets: StickHealth of every ragdoll.
    /// </summary>
    public class ThrowAssistMod : MelonMod
    {
        /// <summary>
        /// Preference entries are created in OnInitializeMelon and read live on every use, so
        /// changes take effect without a restart.
        /// </summary>
        private MelonPreferences_Entry<bool> _enabled;
        private MelonPreferences_Entry<bool> _aimAtHead;
        private MelonPreferences_Entry<bool> _ignoreUnconscious;
        private MelonPreferences_Entry<bool> _bladeFirst;
        private MelonPreferences_Entry<bool> _log;

        private MelonPreferences_Entry<bool> _assistRagdolls;
        private MelonPreferences_Entry<bool> _knifeAssist;
        private MelonPreferences_Entry<float> _strength;
        private MelonPreferences_Entry<float> _maxAngle;
        private MelonPreferences_Entry<float> _maxDistance;
        private MelonPreferences_Entry<float> _minThrowSpeed;
        private MelonPreferences_Entry<float> _minAimSpeed;
        private MelonPreferences_Entry<float> _maxSpeed;
        private MelonPreferences_Entry<float> _handThrowSpeed;
        private MelonPreferences_Entry<float> _tipMinSpeed;
        private MelonPreferences_Entry<float> _arc;
        private MelonPreferences_Entry<float> _headChance;
        private MelonPreferences_Entry<int> _assistLevel;

        /// <summary>
        /// Seconds a queued release may wait for the body to become non-kinematic before it is
        /// dropped unassisted.
        /// </summary>
        private const float MaxReleaseWait = 0.5f;
        private const float AimHeightOffset = 0.9f; // above pelvis => chest
        /// <summary>
        /// Seconds between target rescans and grabbable hook passes.
        /// </summary>
        private const float ScanInterval = 2f;

        /// <summary>Longest flight time allowed when solving the aim.</summary>
        private const float MaxFlightTime = 3f;

        /// <summary>How long hand colliders are ignored by the released item.</summary>
        private const float HandIgnoreTime = 0.25f;

        /// <summary>For how many physics steps the corrected velocity is re-asserted.</summary>
        private const int ReassertFrames = 3;

        /// <summary>How long the tip is held along the velocity after a throw.</summary>
        private const float TipLockTime = 2.5f;

        /// <summary>
        /// Replaced wholesale by each TargetScan.Scan, so it can hold up to ScanInterval of stale
        /// targets; entries whose Health is gone are skipped in TryAssist.
        /// </summary>
        private List<ThrowTarget> _targets = new List<ThrowTarget>();

        /// <summary>A throw whose grab has not ended yet: the body is still kinematic and carries its parent's velocity.</summary>
        private readonly List<PendingThrow> _pending = new List<PendingThrow>();
        /// <summary>
        /// Collider pairs currently excluded from colliding, each with its remaining time; restored
        /// by TickIgnores.
        /// </summary>
        private readonly List<IgnorePair> _ignores = new List<IgnorePair>();
        /// <summary>
        /// At most one lock per body, because AlignTipFirst removes any existing lock for a body
        /// before adding a new one.
        /// </summary>
        private readonly List<TipLock> _locks = new List<TipLock>();

        /// <summary>Instance ID of each hooked grabbable => the grabbable.</summary>
        private readonly Dictionary<int, HVRGrabbable> _hooked = new Dictionary<int, HVRGrabbable>();
        /// <summary>
        /// Keyed by the grabbable's instance ID rather than the hand, so OnReleased can look up the
        /// velocity of the hand that held that item.
        /// </summary>
        private readonly Dictionary<int, HandSample> _hands = new Dictionary<int, HandSample>();

        /// <summary>
        /// Starts at zero, so the first enabled update scans and hooks immediately.
        /// </summary>
        private float _scanTimer;
        /// <summary>
        /// Kept as a single delegate instance so every AddListener call passes the same handler
        /// object.
        /// </summary>
        private Action<HVRGrabberBase, HVRGrabbable> _releasedHandler;
        /// <summary>
        /// Set after the first exception, which silences all later ones for the session.
        /// </summary>
        private bool _errorLogged;

        public override void OnInitializeMelon()
        {
            _enabled = MelonPreferences.CreateEntry("BetterThrowing", "Enabled", true, "Enabled", "Correct throws towards a target.");
            _assistLevel = MelonPreferences.CreateEntry("BetterThrowing", "AssistLevel", 4, "Assist level (1-5, 0 = manual)", "1 = light, 2 = medium, 3 = strong, 4 = maximum, 5 = extreme, 0 = manual MaxAngle/Strength/MinAimSpeed.");
            _strength = MelonPreferences.CreateEntry("BetterThrowing", "Strength", 1f, "Assist strength (0-1)", "Manual mode only. 1 = throw exactly at the target, 0.5 = halfway.");
            _maxAngle = MelonPreferences.CreateEntry("BetterThrowing", "MaxAngle", 35f, "Max aim angle, deg", "Manual mode only. Targets farther than this from the throw direction are ignored.");
            _maxDistance = MelonPreferences.CreateEntry("BetterThrowing", "MaxDistance", 20f, "Max target distance, m", "No target is picked beyond this distance.");
            _minThrowSpeed = MelonPreferences.CreateEntry("BetterThrowing", "MinThrowSpeed", 3f, "Min throw speed, m/s", "Slower body speed is not a throw, unless the hand moved faster (HandThrowSpeed).");
            _handThrowSpeed = MelonPreferences.CreateEntry("BetterThrowing", "HandThrowSpeed", 2.5f, "Hand speed for a throw, m/s", "If the body got less than MinThrowSpeed but the hand moved faster, it still counts as a throw.");
            _tipMinSpeed = MelonPreferences.CreateEntry("BetterThrowing", "TipMinSpeed", 6f, "Tip-first speed threshold, m/s", "Slower releases are regrips, not throws: the spear/knife pose is not changed.");
            _headChance = MelonPreferences.CreateEntry("BetterThrowing", "HeadChance", 25f, "Head chance, %", "Used when AimAtHead is off: some throws still aim at the head.");
            _minAimSpeed = MelonPreferences.CreateEntry("BetterThrowing", "MinAimSpeed", 8f, "Min aim speed, m/s", "Manual mode only. A weak throw still flies at least at this speed.");
            _maxSpeed = MelonPreferences.CreateEntry("BetterThrowing", "MaxSpeed", 30f, "Max throw speed, m/s", "If hitting the target needs more speed, the throw is left as is.");
            _aimAtHead = MelonPreferences.CreateEntry("BetterThrowing", "AimAtHead", true, "Aim at head", "Otherwise the chest, or the belly if there is no chest. Never aims at arms or legs.");
            _bladeFirst = MelonPreferences.CreateEntry("BetterThrowing", "BladeFirst", true, "Blade/point forward", "Rotate and hold spears and knives tip-first along the flight path.");
            _arc = MelonPreferences.CreateEntry("BetterThrowing", "Arc", 8f, "Throw arc, deg", "How much the throw may rise above the straight line to the target. Lower = flatter and faster. 0 = as flat as possible.");
            _ignoreUnconscious = MelonPreferences.CreateEntry("BetterThrowing", "IgnoreUnconscious", false, "Ignore unconscious", "Do not assist throws at knocked-out or unconscious enemies.");
            _log = MelonPreferences.CreateEntry("BetterThrowing", "Log", false, "Verbose log", "Print a line for every assisted throw to the MelonLoader console.");
            _assistRagdolls = MelonPreferences.CreateEntry("BetterThrowing", "AssistRagdolls", true, "Assist thrown enemies", "Give the throw impulse to grabbed enemies and dummies too. Off = normal physics.");
            _knifeAssist = MelonPreferences.CreateEntry("BetterThrowing", "KnifeAssist", true, "Stabilize knives", "Turn knives and daggers tip-first and stop the tumble in flight.");
            // Must be assigned before HookGrabbables first runs, or the listeners would be added
            // with a null handler.
            _releasedHandler = OnReleased;
            LoggerInstance.Msg("BetterThrowing 1.9.1 загружен.");
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            // Ignores, hooks and hand samples survive the scene change; destroyed grabbables are
            // pruned from _hooked and _hands by TrackHands.
            _targets.Clear();
            _pending.Clear();
            _locks.Clear();
            // New grabbables get hooked on the next HookGrabbables pass.
        }

        public override void OnUpdate()
        {
            // Timers run even when the feature is off, so nothing stays ignored or locked.
            TickIgnores();
            // Tip locks advance on scaled time, while TickIgnores uses unscaled time, so slow
            // motion stretches the tip hold but not the hand-collider ignore.
            HoldTips(Time.deltaTime);

            if (!_enabled.Value) return;
            // Hand samples must be taken before ProcessPending; otherwise the release lookup in
            // OnReleased would find a stale velocity.
            TrackHands();

            _scanTimer -= Time.deltaTime;
            if (_scanTimer <= 0f)
            {
                _scanTimer = ScanInterval;
                _targets = TargetScan.Scan();
                HookGrabbables();
            }

            ProcessPending(Time.deltaTime);
        }

        /// <summary>
        /// Waits while the grab still holds the body, applies once with hands set aside,
        /// and re-asserts the velocity for a few steps after that.
        /// </summary>
        private void ProcessPending(float dt)
        {
            // Iterates backwards because entries are removed in place.
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                var p = _pending[i];
                // Age counts scaled seconds against MaxReleaseWait, and Frames counts updates
                // since release.
                p.Age += dt;
                p.Frames++;

                if (p.Body == null)
                {
                    // A destroyed body drops the throw silently.
                    _pending.RemoveAt(i);
                    continue;
                }

                if (p.Applied)
                {
                    Reassert(p);
                    // Reassert counts down from ReassertFrames, so an applied throw is re-checked
                    // on three updates and then forgotten.
                    if (--p.Reassert <= 0) _pending.RemoveAt(i);
                    continue;
                }

                bool stillHeld;
                try { stillHeld = p.Grabbable != null && p.Grabbable.IsBeingHeld; }
                catch { stillHeld = false; }

                if (stillHeld)
                {
                    // The item was regrabbed, for example passed to the other hand, so this
                    // release was not a throw.
                    _pending.RemoveAt(i);
                    continue;
                }
                if (p.Age > MaxReleaseWait)
                {
                    _pending.RemoveAt(i);
                    continue;
                }
                // The grab joint may still hold the body kinematic, and velocity is read no
                // earlier than the second update after release so the physics step has given the
                // body its release speed.
                if (p.Body.isKinematic || p.Frames < 2) continue;

                bool acted;
                Vector3 applied;
                try { acted = TryAssist(p, out applied); }
                catch (Exception e) { LogErrorOnce(e); acted = true; applied = default; }

                if (!acted)
                {
                    // No target was aimed at: a tip-first throw of a spear or knife
                    // needs no target, so the blades are still corrected.
                    if (!p.TipDone) p.TipDone = AlignTipFirst(p, p.Body.velocity);
                    continue;
                }

                p.Applied = true;
                p.AppliedVelocity = applied;
                p.Reassert = ReassertFrames;
            }
        }

        /// <summary>
        /// A joint motor driven enemy (StickHealth limb is one) catches up with the new
        /// velocity within a few steps and undoes a one-frame correction.
        /// </summary>
        private void Reassert(PendingThrow p)
        {
            if (p.Body == null || p.Body.isKinematic) return;

            Vector3 cur;
            try { cur = p.Body.velocity; }
            catch { return; }

            // 0.64 is 0.8 squared, so a drop below 80% of the applied speed counts as undone; for
            // example, with 20 m/s applied, a current 15 m/s gives 225 < 256.
            bool undone = cur.sqrMagnitude < p.AppliedVelocity.sqrMagnitude * 0.64f;
            // Direction is compared only when both vectors are above 0.1 m/s, since angles of
            // near-zero vectors are meaningless.
            if (!undone && cur.sqrMagnitude > 0.01f && p.AppliedVelocity.sqrMagnitude > 0.01f)
                undone = Vector3.Angle(cur, p.AppliedVelocity) > 12f;
            if (!undone) return;

            try { p.Body.velocity = p.AppliedVelocity; } catch { }
        }

        /// <summary>Removes expired or detached hand-collider ignores.</summary>
        private void TickIgnores()
        {
            for (int i = _ignores.Count - 1; i >= 0; i--)
            {
                var ig = _ignores[i];
                // Unscaled time keeps the ignore at a fixed real duration regardless of
                // Time.timeScale.
                ig.Left -= Time.unscaledDeltaTime;

                bool detach = true;
                try
                {
                    // 0.01 is 0.1 m squared: once the item's bounds are more than 10 cm from the
                    // hand collider's centre it has left the hand, and the pair is restored early.
                    detach = ig.A == null || ig.B == null
                        || ig.A.bounds.SqrDistance(ig.B.bounds.center) > 0.01f;
                }
                catch { }

                if (ig.Left <= 0f || detach)
                {
                    try
                    {
                        // Collision is re-enabled only when both colliders still exist; the entry
                        // is removed either way.
                        if (ig.A != null && ig.B != null) Physics.IgnoreCollision(ig.A, ig.B, false);
                    }
                    catch { }
                    _ignores.RemoveAt(i);
                }
            }
        }

        /// <summary>Remembers where every hand is, frame by frame, for throw-speed detection.</summary>
        private void TrackHands()
        {
            float now = Time.time;
            List<int> dead = null;
            foreach (var kv in _hooked)
            {
                var g = kv.Value;
                bool alive;
                // Unity's overloaded null check reports destroyed objects as null; an exception
                // here is treated the same way.
                try { alive = g != null; } catch { alive = false; }
                // Keys are collected and removed after the loop, because the dictionary cannot
                // change during foreach.
                if (!alive) { (dead ?? (dead = new List<int>())).Add(kv.Key); continue; }
                bool held;
                try { held = g.IsBeingHeld; } catch { continue; }
                if (!held) continue;
                HVRGrabberBase grabber;
                try { grabber = g.PrimaryGrabber; } catch { continue; }
                if (grabber == null) continue;

                Vector3 pos = HandPosition(grabber);
                HandSample s;
                if (_hands.TryGetValue(kv.Key, out s))
                {
                    float dt = now - s.Time;
                    // Finite difference between consecutive frames; a frame under 0.1 ms keeps the
                    // previous velocity to avoid dividing by near zero.
                    if (dt > 1e-4f) s.Velocity = (pos - s.Pos) / dt;
                }
                else _hands[kv.Key] = s = new HandSample();
                s.Pos = pos;
                s.Time = now;
            }
            if (dead == null) return;
            foreach (var k in dead) { _hooked.Remove(k); _hands.Remove(k); }
        }

        /// <summary>Keeps the tip aimed along the tracked velocity after an assisted spear/knife throw.</summary>
        private void HoldTips(float dt)
        {
            for (int i = _locks.Count - 1; i >= 0; i--)
            {
                var l = _locks[i];
                l.Left -= dt;
                // A lock ends after TipLockTime or when its body is destroyed.
                if (l.Body == null || l.Left <= 0f) { _locks.RemoveAt(i); continue; }

                Vector3 vel;
                bool kin;
                try { vel = l.Body.velocity; kin = l.Body.isKinematic; }
                catch { _locks.RemoveAt(i); continue; }

                // Below 2 m/s (4 squared) the item is landing or stuck, so steering would only
                // fight the collision.
                if (kin || vel.sqrMagnitude < 4f) { _locks.RemoveAt(i); continue; }

                Vector3 dir = vel.normalized;
                // LocalDir was stored in body space, so it follows the body's current rotation.
                Vector3 wdir = l.Body.transform.TransformDirection(l.LocalDir);
                float err = Vector3.Angle(wdir, dir);

                // The cross product of tip and velocity is the rotation axis that turns one onto
                // the other; its length vanishes when they are parallel or opposite.
                Vector3 axis = Vector3.Cross(wdir, dir);
                if (axis.sqrMagnitude < 1e-6f)
                {
                    // Tip is along the throw axis: just damp the free spin.
                    try { l.Body.angularVelocity = Vector3.Project(l.Body.angularVelocity, dir); }
                    catch { }
                    continue;
                }
                axis.Normalize();

                // Proportional steering in radians per second: for a spear 30° off, 30 × 8 ×
                // 0.01745 ≈ 4.2 rad/s, under the 12 rad/s cap; for a knife 90° off, 90 × 12 ×
                // 0.01745 ≈ 18.8 rad/s, under 30.
                float rate = Mathf.Clamp(err * l.Gain * Mathf.Deg2Rad, -l.MaxRate, l.MaxRate);
                // The angular velocity is overwritten rather than added to, so any other spin is
                // dropped every update.
                try { l.Body.angularVelocity = axis * rate; }
                catch { }
            }
        }

        private void HookGrabbables()
        {
            HVRGrabbable[] all;
            try { all = UnityEngine.Object.FindObjectsOfType<HVRGrabbable>(); }
            catch { return; }

            foreach (var g in all)
            {
                if (g == null) continue;
                int id = g.GetInstanceID();
                // An entry whose grabbable was destroyed and replaced under the same ID is hooked
                // again; live ones are skipped to avoid double subscription.
                if (_hooked.TryGetValue(id, out var known) && known != null) continue;
                try
                {
                    g.Released.AddListener(_releasedHandler);
                    _hooked[id] = g;
                }
                catch { /* object died in between */ }
            }
        }

        private void OnReleased(HVRGrabberBase grabber, HVRGrabbable grabbable)
        {
            if (grabbable == null) return;

            Rigidbody rb = null;
            // Falls back to a child Rigidbody when the grabbable exposes none.
            try { rb = grabbable.Rigidbody; } catch { }
            if (rb == null)
            {
                try { rb = grabbable.GetComponentInChildren<Rigidbody>(); }
                catch { return; }
            }
            if (rb == null) return;
            // A second Released event for a body that is already queued is ignored, so a
            // two-handed release yields one throw.
            foreach (var p in _pending) if (p.Body == rb) return;

            Vector3 handPos = HandPosition(grabber);
            // The released item would otherwise be pushed away by the very hand releasing it.
            IgnoreHandCollisions(grabbable, grabber, handPos);

            // With AssistRagdolls off, grabbed enemies keep normal physics.
            if (!_assistRagdolls.Value && rb.GetComponentInParent<StickHealth>() != null) return;

            // The hand velocity is the authoritative throw speed: the body may stay slow
            // while the hand flicks fast.
            Vector3 handVel = default;
            float handSpeed = 0f;
            // Uses the last TrackHands sample for this item; with no sample, hand velocity and
            // speed stay zero.
            if (_hands.TryGetValue(grabbable.GetInstanceID(), out var hand))
            {
                handVel = hand.Velocity;
                handSpeed = handVel.magnitude;
            }

            _pending.Add(new PendingThrow
            {
                Body = rb,
                Grabbable = grabbable,
                Grabber = grabber,
                HandPos = handPos,
                HandVel = handVel,
                HandSpeed = handSpeed,
            });
        }

        private bool TryAssist(PendingThrow p, out Vector3 applied)
        {
            applied = default;
            Rigidbody rb = p.Body;
            Vector3 velocity = rb.velocity;
            float speed = velocity.magnitude;

            // Body too slow, but the hand moved fast => the release was a throw, and the
            // hand velocity gives its direction.
            Vector3 aimVelocity = velocity;
            // For example, a body at 2 m/s is below MinThrowSpeed 3, but a hand at 4 m/s is over
            // HandThrowSpeed 2.5, so it counts as a throw and the hand velocity is used as the aim
            // direction.
            if (speed < _minThrowSpeed.Value)
            {
                if (p.HandSpeed < _handThrowSpeed.Value) return false;
                aimVelocity = p.HandVel;
            }
            if (aimVelocity.sqrMagnitude < 0.25f) return false; // under 0.5 m/s there is no direction to aim

            // The assist block: level 1-5 carries angle, strength and minimum speed;
            // level 0 uses the manual settings.
            AssistPreset(out float maxAngle, out float strength, out float minAimSpeed);
            // With AimAtHead off, HeadChance 25 gives a 25% roll per throw to still aim at the
            // head.
            bool aimHead = _aimAtHead.Value || UnityEngine.Random.value * 100f < _headChance.Value;

            Vector3 origin = rb.position;
            ThrowTarget best = null;
            Vector3 bestAim = default;
            // Starting bestAngle at the cone limit makes maxAngle the acceptance cone, and the
            // strict comparison keeps the smallest angle found.
            float bestAngle = maxAngle;
            float bestDist = 0f;

            foreach (var t in _targets)
            {
                if (t.Health == null) continue;
                if (_ignoreUnconscious.Value && t.Health.isUnconscious) continue;
                if (!AimPoint(t.Health, aimHead, out var aim)) continue;

                Vector3 toTarget = aim - origin;
                float dist = toTarget.magnitude;
                // Targets closer than 1 m are skipped, as are those beyond MaxDistance.
                if (dist < 1f || dist > _maxDistance.Value) continue;

                float angle = Vector3.Angle(aimVelocity, toTarget);
                if (angle >= bestAngle) continue;

                best = t;
                bestAim = aim;
                bestAngle = angle;
                bestDist = dist;
            }

            if (best == null) return false;

            // Compensate the moving target: where the torso will be when the item
            // arrives. Solved twice on purpose — the flight time depends on the speed.
            float drag = DragOf(rb);
            // minAimSpeed is passed as the horizontal speed argument; a failed solve leaves the
            // body's velocity untouched.
            if (!SolveAim(origin, bestAim, minAimSpeed, drag, out var solvedVelocity, out var aimTime)) return false;

            var pelvis = best.Health.pelvisRb;
            if (pelvis != null)
            {
                // Leads the target by pelvis velocity times the first flight time; for example, 2
                // m/s over 0.5 s shifts the aim 1 m, and the second solve replaces both velocity
                // and flight time.
                Vector3 shift = pelvis.velocity * aimTime;
                if (shift.sqrMagnitude > 1e-4f
                    && !SolveAim(origin, bestAim + shift, minAimSpeed, drag, out solvedVelocity, out aimTime)) return false;
            }

            // Strength 1 replaces the release velocity; 0.75 moves it three quarters of the way to
            // the solution. Strength is clamped to 0..1.
            applied = Vector3.Lerp(velocity, solvedVelocity, Mathf.Clamp01(strength));
            rb.velocity = applied;
            // A tip alignment done here marks TipDone, which stops the fallback check in
            // ProcessPending.
            if (AlignTipFirst(p, applied)) p.TipDone = true;

            if (_log.Value)
            {
                LoggerInstance.Msg("[Throw] ур." + _assistLevel.Value + " " + best.Name
                    + ": d=" + bestDist.ToString("F1") + " м, угол=" + bestAngle.ToString("F1") + "°, "
                    + "скорость " + speed.ToString("F1") + " -> " + applied.magnitude.ToString("F1")
                    + " м/с, рука " + p.HandSpeed.ToString("F1") + ", "
                    + "timeScale=" + Time.timeScale.ToString("F2"));
            }
            return true;
        }

        /// <summary>
        /// AssistLevel 1-5 gives the angle, strength and minimum speed; 0 keeps the
        /// manual MaxAngle/Strength/MinAimSpeed settings.
        /// </summary>
        private void AssistPreset(out float angle, out float strength, out float minSpeed)
        {
            // Out-of-range levels are clamped: negative values fall to manual mode, and values
            // above 5 use level 5.
            switch (Mathf.Clamp(_assistLevel.Value, 0, 5))
            {
                case 1: angle = 25f; strength = 0.75f; minSpeed = 10f; return;
                case 2: angle = 35f; strength = 1f; minSpeed = 13f; return;
                case 3: angle = 50f; strength = 1f; minSpeed = 17f; return;
                case 4: angle = 70f; strength = 1f; minSpeed = 22f; return;
                case 5: angle = 85f; strength = 1f; minSpeed = 27f; return;
                // Manual values are used unclamped apart from strength, which TryAssist clamps.
                default: angle = _maxAngle.Value; strength = _strength.Value; minSpeed = _minAimSpeed.Value; return;
            }
        }

        /// <summary>
        /// Spears and knives must fly tip-first, so the blade is turned before the
        /// flight and kept along the tracked velocity afterwards.
        /// </summary>
        private bool AlignTipFirst(PendingThrow p, Vector3 velocity)
        {
            // Returning true means nothing more to do, so ProcessPending stops retrying; false
            // means the throw may still become fast enough.
            if (!_bladeFirst.Value || p.Grabbable == null) return true;
            try
            {
                string name = ItemName(p.Grabbable, p.Body.transform);
                // Only melee weapons: they are detected by name and by their melee component.
                bool knife = name.Contains("combatknife") || (name.Contains("knife") && name.Contains("combat"));
                bool spear = name.Contains("spear");
                if (!knife && !spear) return true;
                if (knife && !_knifeAssist.Value) return true;

                float bodySpeed;
                try { bodySpeed = p.Body.velocity.magnitude; } catch { return true; }
                // Hand speed is preferred when known, because the body may lag behind a fast
                // flick.
                float relSpeed = p.HandSpeed > 0.1f ? p.HandSpeed : bodySpeed;
                // A slow release is a regrip or swap at most.
                if (relSpeed < _tipMinSpeed.Value) return false;
                if (velocity.sqrMagnitude < 0.01f) return false;

                // When no tip can be found the item is left as released and not retried.
                if (!FindTip(p.Grabbable, p.HandPos, out var tipDir)) return true;
                if (tipDir.sqrMagnitude < 1e-4f) return true;

                Vector3 vDir = velocity.normalized;
                Rigidbody rb = p.Body;
                // Rotates the body by the shortest turn that brings the tip direction onto the
                // flight direction.
                rb.rotation = Quaternion.FromToRotation(tipDir.normalized, vDir) * rb.rotation;
                // Removes tumble at the moment of release, keeping only roll about the flight
                // path.
                rb.angularVelocity = Vector3.Project(rb.angularVelocity, vDir);

                // Keep the tip along the velocity the whole flight, not only this instant.
                _locks.RemoveAll(l => l.Body == rb);
                _locks.Add(new TipLock
                {
                    Body = rb,
                    LocalDir = rb.transform.InverseTransformDirection(tipDir),
                    Left = TipLockTime,
                    // Knives are light and finish their tumble fastest: lock them harder.
                    Gain = knife ? 12f : 8f,
                    MaxRate = knife ? 30f : 12f,
                });
                if (_log.Value)
                    LoggerInstance.Msg("[Tip] " + name + ": " + (knife ? "нож" : "копьё"));
                return true;
            }
            catch (Exception e)
            {
                // Any failure ends the tip handling for this throw by reporting it as done.
                LogErrorOnce(e);
                return true;
            }
        }

        /// <summary>Farthest collider corner from the hold = the far end of spear/knife.</summary>
        private bool FindTip(HVRGrabbable g, Vector3 handPos, out Vector3 tipDir)
        {
            var cols = CollectColliders(g);
            // The direction runs from the hand to the farthest collider corner; with no colliders
            // FarthestPoint returns handPos, giving a zero vector and a false result.
            tipDir = FarthestPoint(cols, handPos) - handPos;
            return tipDir.sqrMagnitude > 1e-4f;
        }

        private static string ItemName(HVRGrabbable g, Transform body)
        {
            // The grabbable, body and root names are joined with a separator, so keyword checks in
            // AlignTipFirst match any of them.
            string s = Norm(g.name) + "|" + Norm(body.name) + "|" + Norm(body.root.name);
            try
            {
                var wrapper = g.GetComponentInChildren<MeleeWeaponWrapper>();
                // The melee weapon asset name is appended when present, so a knife is recognised
                // even if its scene object names differ.
                if (wrapper != null && wrapper.meleeWeaponSO != null) s += "|" + Norm(wrapper.meleeWeaponSO.name);
            }
            catch { }
            return s;
        }

        private static string Norm(string s)
        {
            // Null and empty both map to an empty token.
            if (string.IsNullOrEmpty(s)) return "";
            var chars = new List<char>(s.Length);
            string lower = s.ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++)
            {
                char c = lower[i];
                // Lowercases and keeps only letters and digits, so "Combat_Knife (1)" becomes
                // "combatknife1".
                if (char.IsLetterOrDigit(c)) chars.Add(c);
            }
            return new string(chars.ToArray());
        }

        /// <summary>
        /// A released item would otherwise collide with the hand that let go. Collider pairs
        /// near the hand are ignored for HandIgnoreTime and restored in TickIgnores.
        /// </summary>
        private void IgnoreHandCollisions(HVRGrabbable g, HVRGrabberBase grabber, Vector3 handPos)
        {
            if (grabber == null) return;
            try
            {
                var itemCols = CollectColliders(g);
                if (itemCols.Length == 0) return;

                // Every collider of the grabbing character when the root is the player rig,
                // otherwise only the grabber's own colliders.
                Transform playerRoot = grabber.transform.root;
                string rootName = playerRoot != null ? playerRoot.name : string.Empty;
                // A root named like the player rig makes every collider of the player's body a
                // candidate; otherwise only the grabber's own hierarchy is searched.
                Transform hand = (rootName.Contains("Hexa4Rig") || rootName.Contains("Player"))
                    ? playerRoot
                    : grabber.transform;
                var handCols = hand.GetComponentsInChildren<Collider>();

                foreach (var ic in itemCols)
                {
                    if (ic == null) continue;
                    foreach (var pc in handCols)
                    {
                        if (pc == null || pc == ic) continue;
                        // 0.04 is 0.2 m squared, so only colliders whose bounds lie within 20 cm
                        // of the hand are ignored.
                        if (pc.bounds.SqrDistance(handPos) > 0.04f) continue;

                        Physics.IgnoreCollision(ic, pc, true);
                        // Every ignored pair is recorded so TickIgnores can restore it; without
                        // this record the pair would stay non-colliding.
                        _ignores.Add(new IgnorePair { A = ic, B = pc, Left = HandIgnoreTime });
                    }
                }
            }
            catch (Exception e) { LogErrorOnce(e); }
        }

        /// <summary>
        /// Grabbable colliders from HVRGrabbable.Colliders, or every child collider when
        /// that list is empty.
        /// </summary>
        private static Collider[] CollectColliders(HVRGrabbable g)
        {
            try
            {
                var list = g.Colliders;
                if (list != null && list.Count > 0)
                {
                    var res = new Collider[list.Count];
                    // Copied into an array so callers get the same type as the
                    // GetComponentsInChildren fallback.
                    for (int i = 0; i < res.Length; i++) res[i] = list[i];
                    return res;
                }
            }
            catch { }
            try { return g.GetComponentsInChildren<Collider>(); }
            catch { return new Collider[0]; }
        }

        /// <summary>Hand position for anything that derives from HVRGrabberBase; only subclasses expose it.</summary>
        private static Vector3 HandPosition(HVRGrabberBase grabber)
        {
            if (grabber == null) return Vector3.zero;
            // A hand grabber reports its hand's world position; other grabbers, or a failed read,
            // fall back to the transform position.
            try { if (grabber is HVRHandGrabber hand) return hand.HandWorldPosition; }
            catch { }
            try { return grabber.transform.position; }
            catch { return Vector3.zero; }
        }

        /// <summary>Corner of the collider bounds that is farthest from the hold point.</summary>
        private static Vector3 FarthestPoint(Collider[] colliders, Vector3 from)
        {
            Vector3 best = from;
            // A corner must be strictly farther than any found so far, so with no colliders the
            // starting point is returned.
            float bestDist = 0f;
            foreach (var c in colliders)
            {
                if (c == null) continue;
                Bounds b = c.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick min or max on x, y and z, enumerating all eight
                    // corners of the bounds.
                    var corner = new Vector3(
                        (i & 1) == 0 ? b.min.x : b.max.x,
                        (i & 2) == 0 ? b.min.y : b.max.y,
                        (i & 4) == 0 ? b.min.z : b.max.z);
                    float d = (corner - from).sqrMagnitude;
                    if (d <= bestDist) continue;
                    bestDist = d;
                    best = corner;
                }
            }
            return best;
        }

        /// <summary>
        /// Assisted route for one throw: the velocity that hits the aim point within the
        /// arc limit, letting gravity do the rest.
        /// </summary>
        private bool SolveAim(Vector3 origin, Vector3 aim, float horizontalSpeed, float drag,
            out Vector3 velocity, out float flightTime)
        {
            velocity = default;
            Vector3 to = aim - origin;
            // The target offset is split into a flat horizontal range and the height difference
            // to.y, which the solver works with separately.
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            float hRange = flat.magnitude;

            // Gravity is passed as a positive magnitude, along with the flight-time cap, the
            // MaxSpeed limit and the Arc setting; the solver supplies the horizontal and upward
            // speeds.
            if (!Ballistics.SolveStraight(hRange, to.y, horizontalSpeed,
                MathF.Abs(Physics.gravity.y), drag, MaxFlightTime, _maxSpeed.Value, _arc.Value,
                out float vHoriz, out float upward, out flightTime)) return false;

            // A target almost straight above or below has no horizontal heading, so a fixed
            // forward direction is used instead of dividing by a near-zero range.
            Vector3 dir = hRange > 1e-3f ? flat / hRange : Vector3.forward;
            velocity = dir * vHoriz + Vector3.up * upward;
            return true;
        }

        private static float DragOf(Rigidbody rb)
        {
            // Drag is clamped to 0..1.5 before it reaches the solver, and an unreadable value
            // counts as 0.
            try { return Mathf.Clamp(rb.drag, 0f, 1.5f); }
            catch { return 0f; }
        }

        /// <summary>
        /// Falls through head, chest, then pelvis; a false result makes TryAssist skip the target
        /// entirely.
        /// </summary>
        private bool AimPoint(StickHealth h, bool head, out Vector3 aim)
        {
            // Jaw bone sits inside the skull: "head". Otherwise chest, otherwise above the pelvis.
            if (head && h.jawBone != null) { aim = h.jawBone.transform.position; return true; }
            if (h.upperChest != null) { aim = h.upperChest.transform.position; return true; }
            // The fixed offset above the pelvis stands in for the torso when the body has no chest
            // bone.
            if (h.pelvisGo != null) { aim = h.pelvisGo.transform.position + Vector3.up * AimHeightOffset; return true; }
            aim = default;
            return false;
        }

        /// <summary>
        /// Last recorded hand position, time and finite-difference velocity for one held grabbable.
        /// </summary>
        private sealed class HandSample
        {
            public Vector3 Pos;
            public Vector3 Velocity;
            public float Time;
        }

        /// <summary>
        /// One item and hand collider pair with collisions switched off, and the seconds left
        /// before it is restored.
        /// </summary>
        private sealed class IgnorePair
        {
            public Collider A;
            public Collider B;
            public float Left;
        }

        /// <summary>
        /// LocalDir is the tip direction in body space; Gain is steering per degree of error, and
        /// MaxRate caps the turn in radians per second.
        /// </summary>
        private sealed class TipLock
        {
            public Rigidbody Body;
            public Vector3 LocalDir;
            public float Left;
            public float Gain;
            public float MaxRate;
        }

        private void LogErrorOnce(Exception e)
        {
            // Only the first exception is logged, so a failure that repeats every frame cannot
            // flood the console.
            if (_errorLogged) return;
            _errorLogged = true;
            LoggerInstance.Error("BetterThrowing: ошибка при обработке броска (дальше молчу): " + e);
        }

        /// <summary>
        /// Lives from release until it is applied and re-asserted, regrabbed, timed out or
        /// destroyed; Applied and Reassert switch it from the waiting phase to the re-assert phase.
        /// </summary>
        private sealed class PendingThrow
        {
            public Rigidbody Body;
            public HVRGrabbable Grabbable;
            public HVRGrabberBase Grabber;
            public Vector3 HandPos;
            public Vector3 HandVel;
            public float HandSpeed;
            public float Age;
            public int Frames;
            public bool Applied;
            public Vector3 AppliedVelocity;
            public int Reassert;
            public bool TipDone;
        }
    }
}
