using UnityEngine;
using Unity.Cinemachine;
using Barnstormer.Flight;

namespace Barnstormer.Game
{
    /// <summary>Chase camera rig for the duel: frames the player and the target, offers a
    /// side view, a look-back toward the enemy and trauma-driven shake. Drives its Cinemachine camera.</summary>
    [DefaultExecutionOrder(-40)]
    public sealed class DuelCameraRig : MonoBehaviour
    {
        public float yawDeg = WorldLayout.CameraYawDeg;
        public float pitchDownDeg = WorldLayout.CameraPitchDeg;
        public float verticalFov = 50f;

        [Header("Side view (2D game)")]
        public float sideFov = 22f;
        public float sidePitchDownDeg = 3f;
        public float sideTightWidth = 60f;          // smallest width each plane's span must fit
        public float sideMaxWidth = 450f;           // widest the shot opens while the pair is apart
        public float sideTitleWidth = 46f;
        public float sideKillCamWidth = 52f;
        public float sideEngageDistance = 400f;

        public CinemachineCamera vcam;

        // Distances the rig holds the camera at. MinMaxDistance / MaxMaxDistance bound the
        // user's maximum-distance preference.
        const float soloDistance = 42f;            // both planes held in a tight wide frame
        const float titleDistance = 30f;           // the title shot: close behind
        const float killCamDistance = 44f;
        public const float MinMaxDistance = 50f;
        public const float MaxMaxDistance = 350f;
        public const float DefaultMaxDistance = 90f;
        const float frameMargin = 0.74f;           // the pair never leaves the middle 74% of frame
        const float playerReach = 0.42f;           // the player's nose stays within 42% of its half-frame
        const float playerLimitX = 0.55f;
        const float playerLimitY = 0.5f;
        const float distanceSeconds = 0.4f;
        // Look-back: while held, the camera swings round to look past the player at the
        // enemy. The charge is a burst tank, a few seconds of rearward view: held longer
        // than it lasts it spends, and has to refill before it works again.
        const float lookBack = 30f;
        const float lookRise = 7f;
        const float lookSeconds = 0.22f;
        public const float LookMaxSeconds = 3f;        // a full charge: a few seconds of rearward view
        public const float LookRecoverPerSecond = 0.5f; // charge regained per second while not looking
        public const float LookMinToStart = 0.5f;      // charge needed to start a new look
        public bool SideView { get; private set; }

        public Vector3 Forward { get; private set; } = Vector3.forward;
        public Vector3 Right { get; private set; } = Vector3.right;
        /// <summary>
        /// Compass yaw of the view, 0 along +Z and 90 along +X, from the current forward.
        /// </summary>
        public float CurrentYawDeg => Mathf.Atan2(Forward.x, Forward.z) * Mathf.Rad2Deg;
        public bool LookingAtEnemy { get; private set; }
        public float LookAmount => _look;
        /// <summary>
        /// Fraction of a full charge, 0 to 1; 1.5 s left reads as 0.5.
        /// </summary>
        public float LookCharge01 => _lookLeft / LookMaxSeconds;
        public float LookSecondsLeft => _lookLeft;
        public float CurrentFov => SideView ? sideFov : verticalFov;
        public Vector3 Focus { get; private set; }
        public Vector3 CameraPosition { get; private set; }
        public float Distance { get; private set; } = 46f;
        public float VisibleWidth { get; private set; } = 60f;

        bool _snap = true;
        Vector3 _focusVel;
        float _logDist, _logDistVel;
        float _trauma, _noiseT;
        Camera _main;
        Quaternion _baseRot = Quaternion.identity;
        Vector3 _f0 = Vector3.forward, _up = Vector3.up, _r0 = Vector3.right;
        float _look;
        float _lookLeft = LookMaxSeconds;   // time of charge left
        bool _lookActive;                   // the look-back is currently running
        bool _lookSpent;                    // the held charge has run out
        Vector3 _lookDir = Vector3.forward;
        /// <summary>
        /// Filled each frame from CurrentFov and the main camera's aspect; DistanceToHold and the
        /// framing divide by them.
        /// </summary>
        float _tanV, _tanH;                 // half the vertical / horizontal field of view
        // The follow slew, by how hard the player is flying: calm follows softly, a hard
        // fight follows tightly.
        const float calmVelocitySeconds = 0.55f, hardVelocitySeconds = 0.14f;
        const float gentlePull = 1.9f, firmPull = 10f, smallError = 1.2f, largeError = 8f;
        Vector3 _vSmooth, _vLead;           // the followed velocity, and the smoothed lead
        float _aggression;                  // 0 calm flight, 1 a hard fight
        const float leadSeconds = 0.9f;
        public const float TurnMaxYaw = 14f;   // degrees the camera yaws toward the target
        public const float TurnMaxPitch = 7f;  // degrees it pitches toward the target
        const float turnSeconds = 0.6f;
        const float turnYawRate = 16f;
        const float turnPitchRate = 10f;
        const float turnFrameX = 0.78f, turnFrameY = 0.74f; // how central the target is held
        float _turnYaw, _turnPitch;
        float _turnYawVel, _turnPitchVel;
        public const float ManualYawRate = 100f;  // deg/s of slew along the stick's squared curve
        public const float ManualDetent = 7f;     // a swing past this holds when released (deg)
        const float manualSeconds = 0.12f;
        const float manualBackSeconds = 0.6f;
        float _manualYaw, _manualRate, _manualRateVel, _manualBackVel;
        bool _manualReturn;
        float _heading, _headingTarget, _headingVel;
        /// <summary>
        /// The user's preference clamped to 50..350 m, so a stored value outside the range still
        /// gives a usable shot.
        /// </summary>
        static float maxDistance => Mathf.Clamp(GameSettings.Current.cameraMaxDistance, MinMaxDistance, MaxMaxDistance);
        /// <summary>
        /// The separation at which the pair is framed together, never under 170 m; with the default
        /// 90 m it is 1.7 × 90 = 153, so 170 holds.
        /// </summary>
        static float engageDistance => Mathf.Max(170f, 1.7f * maxDistance);

        /// <summary>The compass direction the camera looks out along; the player's own
        /// heading is never changed by it.</summary>
        public float HeadingDeg => _heading;
        public float HeadingTargetDeg => _headingTarget;

        public float TurnYawDeg => _turnYaw;
        public float TurnPitchDeg => _turnPitch;
        public float ManualYawDeg => _manualYaw;
        /// <summary>How hard the player is flying: 1 in a hard fight, near 0 in a calm one.</summary>
        public float Aggression => _aggression;

        /// <summary>Point the camera toward a compass heading; the player's plane keeps
        /// whatever heading it had. <paramref name="snap"/> arrives at once, for a restart
        /// or a fresh sortie.</summary>
        public void SetHeading(float compassDeg, bool snap = false)
        {
            // Stored in 0..360 so the 0.5-degree change test compares like with like.
            float target = Mathf.Repeat(compassDeg, 360f);
            // A turn to a new heading brings the manual swing back to centre.
            if (Mathf.Abs(Mathf.DeltaAngle(target, _headingTarget)) > 0.5f) _manualReturn = true;
            _headingTarget = target;
            if (snap) { _heading = _headingTarget; _headingVel = 0f; _snap = true; }
        }

        void Awake()
        {
            // The title yaw is the starting heading, so the first SetMode builds its base rotation
            // from it.
            _heading = _headingTarget = yawDeg;
            SetMode(false);
            // Log space lets distance ease by ratio, so 42 to 84 m takes as long as 84 to 168 m.
            _logDist = Mathf.Log(soloDistance);
        }

        void SetMode(bool sideView)
        {
            SideView = sideView;
            // a shot starts square: whatever the last one was holding is let go
            _turnYaw = _turnPitch = _turnYawVel = _turnPitchVel = 0f;
            _manualYaw = _manualRate = _manualRateVel = _manualBackVel = 0f;
            _manualReturn = false;
            // The side view ignores heading and looks along world +Z; only the chase view turns to
            // _heading.
            _baseRot = sideView ? Quaternion.Euler(sidePitchDownDeg, 0f, 0f) : Quaternion.Euler(pitchDownDeg, _heading, 0f);
            _f0 = _baseRot * Vector3.forward;
            _r0 = _baseRot * Vector3.right;
            _up = _baseRot * Vector3.up;
            Forward = _f0;
            Right = _r0;
            _look = 0f;            // a switch between the shots drops any look-back
            _lookDir = _f0;
            LookingAtEnemy = false;
            _lookLeft = LookMaxSeconds;
            _lookActive = false;
            _lookSpent = false;    // a fresh mode gives the look-back its full charge
            // The next LateUpdate jumps straight to the new goal instead of easing across the
            // change.
            _snap = true;
        }

        void Start()
        {
            _main = Camera.main;
            var flow = GameFlow.Instance;
            if (flow != null)
            {
                // A briefing, or a career sortie's duel entered directly, takes the leg's
                // heading; the title and the duel intro go back to the default yaw.
                flow.StateChanged += (a, b) =>
                {
                    // A duel reached through the briefing or the intro keeps the heading those
                    // shots already set; only a career sortie's duel entered some other way takes
                    // the leg heading here.
                    if (b == FlowState.Briefing || (b == FlowState.Duel && a != FlowState.Briefing && a != FlowState.DuelIntro && flow.CareerSortie))
                    {
                        SetHeading(flow.LegHeadingDeg, snap: true);
                    }
                    else if (b == FlowState.Title || b == FlowState.DuelIntro)
                    {
                        SetHeading(yawDeg, snap: true);
                        // Set again because a snap from SetHeading is lost if an earlier frame
                        // already consumed it.
                        _snap = true;
                        _lookLeft = LookMaxSeconds;
                        _lookActive = false;
                        _lookSpent = false;
                    }
                };
                flow.SimEventRaised += OnSimEvent;
            }
        }

        /// <summary>
        /// Trauma stays in 0..1 however many events pile up.
        /// </summary>
        public void AddTrauma(float amount) => _trauma = Mathf.Clamp01(_trauma + amount);

        void OnSimEvent(SimEvent e)
        {
            switch (e.type)
            {
                // Only the player's own firing shakes the camera, id 0 being taken as the player
                // here.
                case SimEventType.Fired: if (e.aircraftId == 0) AddTrauma(0.035f); break;
                case SimEventType.BombDropped: if (e.aircraftId == 0) AddTrauma(0.22f); break;
                case SimEventType.Destroyed: AddTrauma(0.6f); break;
                case SimEventType.CrashLanded: AddTrauma(0.8f); break;
                // Trauma falls with the event value: 0.5 at 20 or below, 0.05 at 160 or above,
                // about 0.275 at 90.
                case SimEventType.FlakBurst: AddTrauma(Mathf.Lerp(0.5f, 0.05f, Mathf.InverseLerp(20f, 160f, e.value))); break;
            }
        }

        // How far back along the view the camera has to sit to hold the point, with a pad
        // round it, inside the 74% frame.
        float DistanceToHold(Vector3 point, Vector3 focus, float pad)
        {
            // Offsets are measured in the camera's base frame, so the result depends on _r0, _up
            // and _f0 from the current orientation.
            var d = point - focus;
            float across = Mathf.Abs(Vector3.Dot(d, _r0)) + pad;
            float above = Mathf.Abs(Vector3.Dot(d, _up)) + pad;
            float along = Vector3.Dot(d, _f0);
            // The larger of the horizontal and vertical need wins; a point already ahead of the
            // focus needs less back-off. With a 30 m sideways offset, 9 m pad and _tanH 0.83: 39 /
            // (0.74 × 0.83) ≈ 63.5 m.
            return Mathf.Max(across / (frameMargin * _tanH), above / (frameMargin * _tanV)) - along;
        }

        void LateUpdate()
        {
            var flow = GameFlow.Instance;
            if (flow == null || flow.Sim == null || vcam == null) return;

            var sim = flow.Sim;
            // Switching between flat and chase modes rebuilds the base frame and drops any swing
            // or look-back.
            if (SideView != sim.planar) SetMode(sim.planar);
            _tanV = Mathf.Tan(0.5f * CurrentFov * Mathf.Deg2Rad);
            // Falls back to 16:9 when no main camera was found at Start.
            _tanH = _tanV * (_main != null ? _main.aspect : 16f / 9f);

            float dt = Time.deltaTime;
            // Smoothed values stop moving while paused and resume from the same state.
            if (flow.Paused) dt = 0f;          // freeze the held value too

            var target = flow.Target;
            var targetView = target != null ? flow.TargetView : null;
            var playerPos = flow.playerView.Position;
            // With no target view the enemy position collapses onto the player, so the separation
            // is 0.
            var targetPos = targetView != null ? targetView.Position : playerPos;
            var playerVel = flow.playerView.Velocity;
            bool targetAlive = targetView != null && targetView.gameObject.activeSelf && !target.onGround;
            bool targetGone = target == null || target.destroyed;
            float sep = Vector3.Distance(playerPos, targetPos);
            bool killCam = flow.State == FlowState.DuelEnd || flow.State == FlowState.DuelResult
                || flow.State == FlowState.RunResult || flow.State == FlowState.Letter;

            // ---- goal view (desired focus, distance) ----
            Vector3 desiredFocus;
            float desiredDist;
            Vector3 velTarget;
            if (!SideView)
            {
                if (flow.CareerSortie
                    && (flow.State == FlowState.Duel || flow.State == FlowState.Briefing)
                    && Mathf.Abs(Mathf.DeltaAngle(flow.LegHeadingDeg, _headingTarget)) > 0.5f)
                {
                    // Re-aims only when the leg heading moves by more than half a degree, so a
                    // steady heading does not keep resetting the manual swing.
                    SetHeading(flow.LegHeadingDeg);            // a sortie's own shot, allowing a directive turn
                }
                // ease a sortie's camera turn onto a new shot over ~1s rather than snapping
                if (dt > 0f)
                {
                    // Eases with a 1.1 s smooth time, capped at 45 deg/s.
                    _heading = Mathf.SmoothDampAngle(
                        _heading, _headingTarget, ref _headingVel, 1.1f, 45f, dt);
                }
                // The camera-turn input swings the shot aside, only during the duel and
                // while no look-back is running.
                float manualHeld = (flow.State == FlowState.Duel && !killCam && _look < 0.01f && flow.Controls != null)
                    ? flow.Controls.CameraTurn : 0f;
                // smooth the stick to a yaw rate (squared curve) and integrate it onto the
                // swing; a released stick inside the detent winds it back
                if (_snap)
                {
                    _manualYaw = _manualRate = _manualRateVel = _manualBackVel = 0f;
                    _manualReturn = false;
                }
                else if (!flow.Paused)
                {
                    // Unscaled time keeps the manual swing responsive under slow motion; 0.1 s
                    // caps the step after a hitch.
                    float du = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
                    // any input takes the camera off the centre point ...
                    if (Mathf.Abs(manualHeld) > 0.001f) _manualReturn = false;
                    // ... and a release inside the detent brings it back.
                    else if (Mathf.Abs(_manualYaw) < ManualDetent) _manualReturn = true;
                    _manualRate = Mathf.SmoothDamp(
                        _manualRate, Mathf.Sign(manualHeld) * manualHeld * manualHeld * ManualYawRate,
                        ref _manualRateVel, manualSeconds, Mathf.Infinity, du);
                    _manualYaw += _manualRate * du;
                    if (_manualReturn)
                        _manualYaw = Mathf.SmoothDamp(_manualYaw, 0f, ref _manualBackVel, manualBackSeconds, 120f, du);
                    else
                        _manualBackVel = 0f;
                    // Wraps the swing into -180..180 so it cannot wind up without bound.
                    _manualYaw = Mathf.DeltaAngle(0f, _manualYaw);
                }
                Quaternion lookRot = Quaternion.Euler(pitchDownDeg, _heading + _manualYaw, 0f);

                // ---- shot finder: yaw and pitch a little to keep the target framed ---
                float wantYaw = 0f, wantPitch = 0f;
                if (!killCam && flow.State == FlowState.Duel && targetAlive && !targetGone && flow.TargetVisible && _look < 0.01f)
                {
                    var fwdF = lookRot * Vector3.forward; var rgtF = lookRot * Vector3.right; var upF = lookRot * Vector3.up;
                    // Measured from the current camera position, the previous frame's focus backed
                    // off by the previous distance.
                    var off = targetPos - (Focus - fwdF * Distance);
                    float ahead = Vector3.Dot(off, fwdF);
                    // Steering happens only when the target is well in front; behind or far off to
                    // the side the angle errors would be meaningless.
                    if (ahead > 0.25f * off.magnitude)
                    {
                        float yawErr = Mathf.Atan2(Vector3.Dot(off, rgtF), ahead) * Mathf.Rad2Deg;
                        float pitchErr = Mathf.Atan2(Vector3.Dot(off, upF), ahead) * Mathf.Rad2Deg;
                        float halfH = Mathf.Atan(_tanH) * Mathf.Rad2Deg; float halfV = Mathf.Atan(_tanV) * Mathf.Rad2Deg;
                        // Only the part of the angle past 78% of the half field of view counts, so
                        // a target already well framed does not turn the camera.
                        float yExcess = Mathf.Max(0f, Mathf.Abs(yawErr) - turnFrameX * halfH) * Mathf.Sign(yawErr);
                        float pExcess = Mathf.Max(0f, Mathf.Abs(pitchErr) - turnFrameY * halfV) * Mathf.Sign(pitchErr);
                        // The turn fades out as the excess grows from 14 to about 31 degrees of
                        // yaw, or 7 to about 15 of pitch, so a target swinging far off does not
                        // drag the view round.
                        float gate = (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(TurnMaxYaw, TurnMaxYaw * 2.2f, Mathf.Abs(yExcess))))
                                   * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(TurnMaxPitch, TurnMaxPitch * 2.2f, Mathf.Abs(pExcess))));
                        wantYaw = Mathf.Clamp(yExcess, -TurnMaxYaw, TurnMaxYaw) * gate;
                        wantPitch = Mathf.Clamp(pExcess, -TurnMaxPitch, TurnMaxPitch) * gate;
                    }
                }
                if (_snap) { _turnYaw = _turnPitch = _turnYawVel = _turnPitchVel = 0f; }
                else if (dt > 0f)
                {
                    _turnYaw = Mathf.SmoothDamp(_turnYaw, wantYaw, ref _turnYawVel, turnSeconds, turnYawRate, dt);
                    _turnPitch = Mathf.SmoothDamp(_turnPitch, wantPitch, ref _turnPitchVel, turnSeconds, turnPitchRate, dt);
                }

                // ---- final world orientation ----
                _baseRot = Quaternion.Euler(pitchDownDeg - _turnPitch, _heading + _manualYaw + _turnYaw, 0f);
                _f0 = _baseRot * Vector3.forward; _r0 = _baseRot * Vector3.right; _up = _baseRot * Vector3.up;
            }
            // The side shot is a window on the pair: it pans with the lead, holds the
            // player's plane near the middle, and widens as they spread -- a wide shot
            // while they are apart, a tight one when they come together.
            if (SideView)
            {
                float width;
                // Where the camera centres: a little ahead along the player's own motion.
                Vector3 lead = Vector3.ClampMagnitude(new Vector3(playerVel.x, playerVel.y, 0f)
                                                      * 0.22f, 11f);
                if (flow.State == FlowState.Title)
                {
                    width = sideTitleWidth;
                    desiredFocus = playerPos + new Vector3(playerVel.x, playerVel.y, 0f).normalized * 4f
                                 + new Vector3(0f, 1.5f, 0f);
                }
                else if (killCam)
                {
                    // hold the downed plane, wider when it is on the ground
                    bool targetDown = target != null && target.destroyed && !sim.player.destroyed && !flow.CareerSortie;
                    var holder = targetDown ? target : sim.player;
                    width = holder.onGround ? 120f : sideKillCamWidth;
                    desiredFocus = (targetDown ? targetPos : playerPos) + new Vector3(0f, holder.onGround ? 14f : 0f, 0f);
                }
                else if ((!targetAlive || sep > sideEngageDistance * 1.15f) || targetGone)
                {
                    width = flow.State == FlowState.DuelIntro ? sideTightWidth * 0.8f : sideTightWidth;
                    desiredFocus = playerPos + lead;
                }
                else
                {
                    float ndx = Mathf.Abs(targetPos.x - playerPos.x);
                    float ndy = Mathf.Abs(targetPos.y - playerPos.y);
                    // 32% over the spread plus a fixed margin; the vertical need is turned into a
                    // width through the aspect so both fit.
                    float need = Mathf.Max(ndx * 1.32f + 34f, (ndy * 1.32f + 26f) * _tanH / _tanV);
                    // w is 0 beyond 460 m of separation and 1 inside 320 m, at the default 400 m
                    // engage distance.
                    float w = Mathf.InverseLerp(sideEngageDistance * 1.15f, sideEngageDistance * 0.8f, sep);
                    width = Mathf.Lerp(sideTightWidth, Mathf.Clamp(need, sideTightWidth, sideMaxWidth), w);
                    desiredFocus = Vector3.Lerp(playerPos + lead, (playerPos + targetPos) * 0.5f, w);
                    // The focus stays within 41% of the width of the player, so the player's plane
                    // never leaves the shot.
                    float xHalf = 0.5f * width * 0.82f, yHalf = xHalf * _tanV / _tanH;
                    desiredFocus.x = Mathf.Clamp(desiredFocus.x, playerPos.x - xHalf, playerPos.x + xHalf);
                    desiredFocus.y = Mathf.Clamp(desiredFocus.y, playerPos.y - yHalf, playerPos.y + yHalf);
                }
                // The side view stays on the z = 0 plane.
                desiredFocus.z = 0f;
                // The distance at which the chosen width fills the horizontal view.
                desiredDist = 0.5f * width / _tanH;
            }
            else
            {
                // ---- focus a little ahead of the player along its smoothed velocity ----
                Vector3 focusLead = playerPos + Vector3.ClampMagnitude(_vLead * 0.2f, 9f);
                if (flow.State == FlowState.Title)
                {
                    desiredDist = titleDistance;
                    desiredFocus = playerPos + playerVel.normalized * 2f;
                }
                else if (killCam)
                {
                    bool targetDown = target != null && target.destroyed && !sim.player.destroyed && !flow.CareerSortie;
                    var holder = targetDown ? target : sim.player;
                    desiredDist = holder.onGround ? 95f : killCamDistance;
                    desiredFocus = (targetDown ? targetPos : playerPos) + new Vector3(0f, holder.onGround ? 6f : 0f, 0f);
                }
                else if ((!targetAlive || sep > engageDistance * 1.15f) || targetGone)
                {
                    desiredDist = flow.State == FlowState.DuelIntro ? soloDistance * 0.85f : soloDistance;
                    desiredFocus = focusLead;
                }
                else
                {
                    Vector3 mid = Vector3.Lerp(playerPos, targetPos, 0.5f);
                    float need = Mathf.Max(DistanceToHold(playerPos, mid, 9f),
                                           DistanceToHold(targetPos, mid, 9f));
                    // Blends the two-plane shot in as the pair closes from 1.15× to 0.8× the
                    // engage distance, so the shot does not jump at a single threshold.
                    float w = Mathf.InverseLerp(engageDistance * 1.15f, engageDistance * 0.8f, sep);
                    desiredDist = Mathf.Lerp(soloDistance, Mathf.Clamp(need, soloDistance, maxDistance), w);
                    desiredFocus = Vector3.Lerp(focusLead, mid, w);
                    Vector3 rel = playerPos - desiredFocus;
                    float rx = Vector3.Dot(rel, _r0);
                    float ry = Vector3.Dot(rel, _up);
                    float along = desiredDist + Vector3.Dot(rel, _f0);
                    // When the needed distance would pass the maximum, the focus slides forward
                    // instead, keeping the camera within range.
                    if (along > maxDistance)       // never back off any further
                    {
                        desiredFocus += _f0 * (along - maxDistance);
                        along = maxDistance;
                    }
                    // Distances under 10 m are treated as 10 so the player's allowed offset never
                    // shrinks to nothing near the lens.
                    float rx0 = playerReach * _tanH * Mathf.Max(along, 10f);
                    float ry0 = playerReach * _tanV * Mathf.Max(along, 10f);
                    if (Mathf.Abs(rx) > rx0) desiredFocus += _r0 * (rx - Mathf.Sign(rx) * rx0);
                    if (Mathf.Abs(ry) > ry0) desiredFocus += _up * (ry - Mathf.Sign(ry) * ry0);
                }
            }
            bool followsDownedTarget = killCam && target != null && target.destroyed && !sim.player.destroyed && !flow.CareerSortie;
            // The kill cam that follows the downed enemy follows its velocity rather than the
            // player's.
            velTarget = followsDownedTarget ? targetView.Velocity : playerVel;

            if (_snap)
            {
                Focus = desiredFocus;
                _focusVel = Vector3.zero;
                _vSmooth = velTarget;
                _vLead = playerVel;
                _aggression = 0f;
                // On a snap every smoothed value starts at its goal, so nothing drifts in from the
                // last shot.
                _logDist = Mathf.Log(desiredDist);
                _logDistVel = 0f;
                _snap = false;
            }
            else if (dt > 0f && SideView)
            {
                // The side view skips the velocity follow and just eases straight to its goal.
                Focus = Vector3.SmoothDamp(Focus, desiredFocus, ref _focusVel, 0.25f, Mathf.Infinity, dt);
                _logDist = Mathf.SmoothDamp(_logDist, Mathf.Log(desiredDist), ref _logDistVel, 0.55f, Mathf.Infinity, dt);
            }
            else if (dt > 0f)
            {
                // How hard the fight is: a plane pulling hard, or slewing fast, is followed tighter
                var p = sim.player;
                // The stronger of g-load away from 1 (full at 3.2 g or -1.2 g) and the summed turn
                // rates (full at 1.1).
                float aggression = followsDownedTarget ? 0f : Mathf.Clamp01(Mathf.Max(
                    Mathf.Abs(p.loadFactor - 1f) / 2.2f,
                    (Mathf.Abs(p.pitchRate) + Mathf.Abs(p.yawRate)) / 1.1f));
                // Exponential easing with a 0.25 s time constant, the same for any frame rate.
                _aggression = Mathf.Lerp(_aggression, aggression, 1f - Mathf.Exp(-dt / 0.25f));

                // The focus moves with the followed velocity and is then pulled toward the
                // goal, harder the further off it is.
                float velSeconds = Mathf.Lerp(calmVelocitySeconds, hardVelocitySeconds, _aggression);
                _vSmooth = Vector3.Lerp(_vSmooth, velTarget, 1f - Mathf.Exp(-dt / velSeconds));
                _vLead = Vector3.Lerp(_vLead, playerVel, 1f - Mathf.Exp(-dt / Mathf.Lerp(leadSeconds, 0.35f, _aggression)));
                // Moving with the plane first leaves the pull to correct only the remaining error,
                // so a fast plane is not trailed.
                Focus += _vSmooth * dt;
                Vector3 err = desiredFocus - Focus;
                // The pull rises from 1.9 to 10 per second as the error grows from 1.2 to 8 m, and
                // by up to half again in a hard fight.
                float pull = Mathf.Lerp(gentlePull, firmPull,
                    Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(smallError, largeError, err.magnitude)))
                    * Mathf.Lerp(1f, 1.5f, _aggression);
                Focus += err * (1f - Mathf.Exp(-pull * dt));
                _logDist = Mathf.SmoothDamp(_logDist, Mathf.Log(desiredDist), ref _logDistVel, distanceSeconds, Mathf.Infinity, dt);
            }
            Distance = Mathf.Exp(_logDist);
            VisibleWidth = 2f * Distance * _tanH;

            // ---- safety net: keep the player's plane inside the frame, no closer than
            // 10 m along the view. The kill cam's own shot takes none of it.
            if (!killCam)
            {
                Vector3 rel = playerPos - Focus;
                // Depth is at least 10 m so the allowed offsets below stay positive.
                float along = Mathf.Max(Distance + Vector3.Dot(rel, _f0), 10f);
                // No pull back past the maximum distance (plus a little slack).
                float cap = maxDistance + 6f;
                if (!SideView && along > cap)
                {
                    Focus += _f0 * (along - cap);
                    rel = playerPos - Focus;
                    along = cap;
                }
                float rx = Vector3.Dot(rel, _r0);
                float ry = Vector3.Dot(rel, _up);
                float rx0 = (SideView ? 0.9f : playerLimitX) * _tanH * along;
                float ry0 = (SideView ? 0.88f : playerLimitY) * _tanV * along;
                Vector3 edgeCorrection = Vector3.zero;
                if (Mathf.Abs(rx) > rx0) edgeCorrection += _r0 * (rx - Mathf.Sign(rx) * rx0);
                if (Mathf.Abs(ry) > ry0) edgeCorrection += _up * (ry - Mathf.Sign(ry) * ry0);
                Focus += edgeCorrection;
            }

            // ---- camera pose ----
            Vector3 basePos = Focus - _f0 * Distance;
            // the camera cannot go below the terrain (ground plus a margin)
            float floorY = flow.Terrain.HeightAt(basePos.x, basePos.z) + (SideView ? 12f : 6f);
            // Only the base pose is lifted; the look-back pose gets its own floor further down.
            if (basePos.y < floorY) basePos.y = floorY;
            var rot = _baseRot;

            // ---- look-back: the whole camera swings to look past the player at the enemy ----
            // Only while held, while the enemy is alive and while the charge lasts: a full
            // charge holds the swing for LookMaxSeconds, then it spends and the camera
            // returns, refilling at LookRecoverPerSecond before it works again.
            bool lookWanted = !SideView && !killCam && flow.State == FlowState.Duel && targetAlive && !targetGone
                              && !sim.player.destroyed && flow.Controls != null && flow.Controls.LookHeld;
            if (!flow.Paused)
            {
                float du = Time.unscaledDeltaTime;
                // Letting go clears the spent flag; a new hold still needs at least LookMinToStart
                // of charge.
                if (!lookWanted) _lookSpent = false;       // let go: a new hold can start once charged
                // A running look keeps going down to empty; starting one needs 0.5 s of charge. An
                // emptied one refills in 6 s.
                bool active = lookWanted && !_lookSpent && (_lookActive || _lookLeft >= LookMinToStart);
                if (active)
                {
                    _lookLeft -= du;
                    if (_lookLeft <= 0f) { _lookLeft = 0f; _lookSpent = true; active = false; }
                }
                else
                    _lookLeft = Mathf.Min(LookMaxSeconds, _lookLeft + LookRecoverPerSecond * du);
                _lookActive = active;
                // The swing takes 0.22 s to fully turn round or to come back.
                _look = Mathf.MoveTowards(_look, active ? 1f : 0f, du / lookSeconds);
            }
            LookingAtEnemy = _look > 0.5f;
            if (_look > 0.001f)
            {
                var to = targetPos - playerPos;
                // Under 15 m apart the last direction is kept, so a near pass does not spin the
                // view.
                if (to.sqrMagnitude > 15f * 15f) _lookDir = to.normalized;
                Quaternion back = Quaternion.LookRotation(_lookDir,
                    Mathf.Abs(_lookDir.y) < 0.97f ? Vector3.up : _up);
                // Kept above the ground, so the swing never puts the lens into it.
                Vector3 lookPos = playerPos - _lookDir * lookBack + back * Vector3.up * lookRise;
                float floor = flow.Terrain.HeightAt(lookPos.x, lookPos.z) + 4f;
                if (lookPos.y < floor) lookPos.y = floor;
                float e = Mathf.SmoothStep(0f, 1f, _look);
                basePos = Vector3.Lerp(basePos, lookPos, e);
                rot = Quaternion.Slerp(rot, back, e);
            }

            CameraPosition = basePos;
            Forward = rot * Vector3.forward;
            Right = rot * Vector3.right;

            // ---- shake: driven by trauma^2 so a single shot is felt without buzzing ----
            if (GameSettings.Current.cameraShake && !GameSettings.Current.reducedMotion && _trauma > 0.001f)
            {
                _noiseT += dt * 26f;
                // Squaring keeps small hits small: trauma 0.2 gives 0.04, trauma 0.8 gives 0.64.
                float e = _trauma * _trauma;
                // At full trauma pitch and yaw reach ±0.5° and roll ±0.7°.
                float p = (Mathf.PerlinNoise(_noiseT, 0.3f) - 0.5f) * 2f * e * 0.5f;
                float y = (Mathf.PerlinNoise(0.7f, _noiseT) - 0.5f) * 2f * e * 0.5f;
                float r = (Mathf.PerlinNoise(_noiseT, _noiseT * 0.6f) - 0.5f) * 2f * e * 0.7f;
                rot *= Quaternion.Euler(p, y, r);
            }
            // Full trauma dies away in about 0.6 s.
            _trauma = Mathf.Max(0f, _trauma - dt * 1.6f);
            // A stall keeps at least 0.3 trauma for as long as it lasts.
            if (sim.player.stalled && !sim.player.destroyed && flow.State == FlowState.Duel) _trauma = Mathf.Max(_trauma, 0.3f);

            vcam.transform.SetPositionAndRotation(basePos, rot);
            var lens = vcam.Lens;
            lens.FieldOfView = CurrentFov;
            lens.NearClipPlane = SideView ? 3f : 2f;    // no wing clip at the close side shot
            lens.FarClipPlane = 90000f;
            vcam.Lens = lens;
        }

        public Vector3 WorldToViewport(Vector3 world)
        {
            if (_main == null) return Vector3.zero;
            return _main.WorldToViewportPoint(world);
        }

        /// <summary>World metres per screen pixel at the depth of the given point, measured
        /// along the camera's forward.</summary>
        public float MetresPerPixel(Vector3 world)
        {
            float depth = Mathf.Max(1f, Vector3.Dot(world - CameraPosition, Forward));
            // Below 360 px the height is taken as 360. At 50°, 100 m deep and 1080 px: 2 × 100 ×
            // 0.466 / 1080 ≈ 0.086 m.
            return 2f * depth * Mathf.Tan(0.5f * CurrentFov * Mathf.Deg2Rad) / Mathf.Max(Screen.height, 360);
        }
    }
}
