using System;
using System.Collections.Generic;

namespace Barnstormer.Flight;

/// <summary>
/// A mission in flight. It watches the arena (where the aircraft are, who is destroyed,
/// what has landed) and decides whether the sortie is going well.
///
/// Phases: OnGround -> Outbound -> ReturnToBase -> Complete, or Failed at any point. An
/// objective is complete the moment it happens; the sortie is complete once the player
/// is stopped at home afterwards.
/// </summary>
public sealed class MissionRun
{
    public readonly MissionSpec spec;

    public SortiePhase phase;
    public bool objectiveComplete;
    public int platesExposed;

    /// <summary>Escorted bombers that reached the end of their route.</summary>
    public int bombersArrived;
    public int bombersLost;
    public bool overTarget;
    public bool atWrongField;
    /// <summary>The sortie ended with the aircraft down somewhere other than the home field.</summary>
    public bool downElsewhere;
    /// <summary>The aircraft was wrecked when the sortie ended.</summary>
    public bool machineWrecked;
    private float _downTimer;
    /// <summary>Whether the player has been told they stopped away from home.</summary>
    private bool _wrongFieldTold;
    public float Progress { get; private set; }

    private bool _flown;
    public bool OutOfBombs => spec.kind == MissionKind.Bombing && !objectiveComplete && _sim != null
                              && _sim.player.bombs == 0 && _sim.bombs.Count == 0;

    private DuelSim _sim;
    private float _plateTimer;
    private float _stopTimer;
    private bool _rearmedThisStop;
    private float _routeLength;
    private bool _bombersUp;

    public bool BombersUp => _bombersUp;

    /// <summary>Whether the mission's twist has been announced.</summary>
    public bool twistShown { get; private set; }
    private float _twistClock;
    private bool _twistSpent;
    private bool[] _bomberTurned;

    /// <summary>
    /// The intruders, and what each of them has come to: gone for home, or bombed the target.
    /// </summary>
    private bool[] _raiderTurned;
    private bool[] _raiderBombed;
    private bool _raidUp;
    private bool _wingUp;
    private bool _escortsHome;
    private float _airTime;
    private float _wingTimer;
    public int raidersDown;
    public int raidersTurned;
    public int raidersBombed;
    public int raidersComing;
    public int wingmenLost;

    /// <summary>
    /// Least height above the ground at which an arriving enemy is placed.
    /// </summary>
    public const float MinArrivalHeight = 350f;

    /// <summary>
    /// How long the aircraft must be down and stopped away from home before a sortie is
    /// judged over by where it has ended up rather than by what it was sent to do.
    /// </summary>
    public const float DownSeconds = 2.5f;
    private readonly List<RoutePilot> _bomberPilots = new List<RoutePilot>();
    private readonly List<Aircraft> _raiders = new List<Aircraft>();
    private readonly List<RoutePilot> _raiderPilots = new List<RoutePilot>();

    /// <summary>How well the enemy pilots aim; handed to each enemy pilot when the arena is built.</summary>
    public float aimScale = 1f;
    public float reactionScale = 1f;

    public MissionRun(MissionSpec spec) { this.spec = spec; }

    /// <summary>
    /// Builds the arena for a mission: the player, the enemies with their pilots, bombers or
    /// wingmen, raiders, ground defences, the target and the airfields.
    /// </summary>
    public static DuelSim Create(MissionSpec spec, AircraftSpec playerSpec, uint seed,
                                 float aimScale = 1f, float reactionScale = 1f)
    {
        var spare = spec.enemies.Count > 0 ? spec.enemies[0].aircraft : AircraftLibrary.AlbatrosDV();
        var sim = new DuelSim(playerSpec, spare.Clone(), seed, null);
        var run = new MissionRun(spec) { aimScale = aimScale, reactionScale = reactionScale };

        for (int i = 0; i < spec.enemies.Count; i++)
        {
            var me = spec.enemies[i];
            me.plane = i == 0 ? sim.enemy : sim.AddEnemy(me.aircraft.Clone());
            me.arrived = false;
            me.plane.pilot = new AcePilot(me.ace.Clone(), seed * 7919u + (uint)(i * 104729) + 3u)
                             { difficultyAim = aimScale, difficultyReaction = reactionScale };
        }
        for (int i = 0; i < spec.bombers; i++)
            sim.AddFriend(spec.bomber.Clone());
        if (spec.kind == MissionKind.Intercept)
        {
            for (int i = 0; i < spec.raiders; i++)
                run._raiders.Add(sim.AddEnemy(spec.raider.Clone()));
            for (int i = 0; i < spec.wingmen; i++)
                sim.AddFriend(playerSpec.Clone());
        }

        foreach (var g in spec.guns) sim.guns.Add(new AAGun { pos = g });
        foreach (var b in spec.balloons) sim.balloons.Add(new Balloon { pos = b });
        if (spec.target != null)
        {
            spec.target.health = spec.target.fullHealth;
            spec.target.destroyed = false;
            sim.targets.Add(spec.target);
        }

        sim.airfields.Add(spec.home);
        sim.airfields.AddRange(spec.otherFields);
        sim.mission = run;
        sim.rulesEnabled = false;
        sim.arenaFlak = false;
        sim.arenaCentre = spec.objective;
        // Two enemies in a dogfight fly as a pair.
        sim.pairTactics = spec.kind == MissionKind.Dogfight && spec.enemies.Count == 2;
        sim.timeLimit = float.MaxValue;
        return sim;
    }

    public void Begin(DuelSim sim)
    {
        _sim = sim;
        phase = SortiePhase.OnGround;
        objectiveComplete = false;
        failReason = "";
        downElsewhere = false;
        machineWrecked = false;
        _downTimer = 0f;
        _flown = false;
        platesExposed = 0;
        bombersLost = bombersArrived = 0;
        Progress = 0f;
        _plateTimer = 0f;
        _stopTimer = 0f;
        // Marked as already rearmed so the first stop after Begin can never rearm; any roll above
        // 2 m/s clears it, so each later stop at home rearms at most once.
        _rearmedThisStop = true;   // Leaving the ground is not arming.
        _wrongFieldTold = false;
        atWrongField = false;
        overTarget = false;

        var me = sim.player;
        var field = spec.home;
        float hd = spec.takeoffHeadingDeg * FMath.Deg2Rad;
        var along = new Vec3(MathF.Sin(hd), 0f, MathF.Cos(hd));
        float reach = MathF.Abs(Vec3.Dot(along, field.Along)) * field.halfLength
                    + MathF.Abs(Vec3.Dot(along, field.Across)) * field.halfWidth;
        var start = field.centre - along * (0.8f * reach);
        start.y = sim.terrain.HeightAt(start.x, start.z);

        me.canLand = true;
        me.PlaceOnGround(start, spec.takeoffHeadingDeg);
        me.bombs = spec.kind == MissionKind.Bombing ? spec.bombs : 0;

        foreach (var enemy in sim.enemies) enemy.Park();
        foreach (var e in spec.enemies) { e.arrived = false; e.plane.pilot?.Reset(); }
        foreach (var g in sim.guns)
        {
            g.pos.y = sim.terrain.HeightAt(g.pos.x, g.pos.z);
            g.destroyed = false;
            g.health = 30f;
            g.cooldown = 1f + sim.gunRng.Value * 3.8f;
        }
        foreach (var b in sim.balloons)
        {
            b.groundY = sim.terrain.HeightAt(b.pos.x, b.pos.z);
            b.destroyed = false;
            b.health = 24f;
            b.burning = 0f;
        }
        if (spec.target != null) spec.target.pos.y = sim.terrain.HeightAt(spec.target.pos.x, spec.target.pos.z);

        // Bombers stay parked until the player reaches the joining point.
        _bomberPilots.Clear();
        _bombersUp = false;
        _routeLength = 0f;
        for (int i = 1; i < spec.route.Count; i++)
            _routeLength += (spec.route[i] - spec.route[i - 1]).HorizontalLength;

        foreach (var a in sim.friends) { a.Park(); a.pilot = null; }

        _raiderPilots.Clear();
        _raiderTurned = new bool[_raiders.Count];
        _raiderBombed = new bool[_raiders.Count];
        _raidUp = false;
        _wingUp = false;
        _escortsHome = false;
        _airTime = 0f;
        _wingTimer = 0f;
        raidersDown = raidersTurned = raidersBombed = 0;
        raidersComing = _raiders.Count;
        wingmenLost = 0;
        twistShown = false;
        _twistClock = 0f;
        _twistSpent = false;
        _bomberTurned = null;
    }

    /// <summary>Why the sortie failed, for the stage's caption; empty while it is still flying.</summary>
    public string failReason = "";

    public void Step(DuelSim sim, float dt)
    {
        if (phase is SortiePhase.Complete or SortiePhase.Failed) return;

        var me = sim.player;
        if (me.destroyed) { Fail(sim, "lost"); return; }

        // The 12 m height gate keeps a bounce on the take-off run from leaving OnGround; a
        // climb-out after rearming goes straight to ReturnToBase if the objective was already met.
        if (phase == SortiePhase.OnGround && me.Airborne && sim.AltitudeAboveGround(me) > 12f)
            phase = objectiveComplete ? SortiePhase.ReturnToBase : SortiePhase.Outbound;

        // The bombers come up once the player is near enough to the start of their route
        // and not too far below it.
        if (spec.kind == MissionKind.Escort && !_bombersUp
            && me.Airborne && me.pos.y > spec.route[0].y - spec.joinBelow
            && (me.pos - spec.route[0]).HorizontalLength < spec.joinRadius)
            BombersComeUp(sim);

        Arrivals(sim);
        if (spec.kind == MissionKind.Intercept) Raid(sim, dt);
        Twists(sim, dt);
        if (!objectiveComplete) Judge(sim, dt);
        Bombers(sim);
        if (phase == SortiePhase.Failed) return;

        if (me.Airborne) _flown = true;
        bool overField = spec.home.Contains(me.pos, Airfield.Apron);

        // A machine that stopped away from home. Having flown at all is required, so a
        // player taxiing out before take-off is never written off. Wrecked counts at once.
        bool down = me.wrecked || (me.taxiing && me.groundSpeed < 2f && !overField && _flown);
        if (down)
        {
            // Waits 0.3 s of being down so a brief roll-through does not raise WrongField; the
            // flag keeps it to one announcement per stop.
            if (!me.wrecked && !_wrongFieldTold && _downTimer > 0.3f && FieldAt(sim, me.pos))
            {
                // Only a stop on some field is announced; a stop in open country is not.
                _wrongFieldTold = true;
                atWrongField = true;
                sim.Raise(SimEventType.WrongField, me.pos, 0, 0f);
            }
            _downTimer += dt;
            // After DownSeconds (2.5 s) stopped away from home the sortie ends here and the
            // home-field rules below never run.
            if (_downTimer > DownSeconds) { DownElsewhere(sim); return; }
        }
        else _downTimer = 0f;
        // Any movement of 2 m/s or more, or being airborne, resets every per-stop flag, so the
        // next stop is timed and announced afresh.
        if (!me.taxiing || me.groundSpeed >= 2f)
        {
            _stopTimer = 0f;
            _rearmedThisStop = false;
            _wrongFieldTold = false;
            atWrongField = false;
            return;
        }

        _stopTimer += dt;
        bool atHome = spec.home.Contains(me.pos, Airfield.Apron);
        // This flag is recomputed on every stopped frame, so it is true exactly while stopped
        // outside home.
        atWrongField = !atHome;
        if (!atHome)
        {
            // As above, only a stop on some field is announced.
            if (!_wrongFieldTold && _stopTimer > 0.5f && FieldAt(sim, me.pos))
            {
                _wrongFieldTold = true;
                sim.Raise(SimEventType.WrongField, me.pos, 0, 0f);
            }
            return;
        }

        if (objectiveComplete)
        {
            if (_stopTimer > 0.6f)
            {
                phase = SortiePhase.Complete;
                sim.Raise(SimEventType.SortieComplete, me.pos);
            }
            return;
        }

        // Stopped at home before the objective is done: rearm once per stop.
        if (_rearmedThisStop || _stopTimer <= 1.2f || phase == SortiePhase.OnGround) return;
        _rearmedThisStop = true;

        // Checked before the refill so Rearmed is raised only if something was actually spent; the
        // refill itself always happens.
        bool mustRearm = (spec.kind == MissionKind.Bombing && me.bombs < spec.bombs) || me.ammo < me.spec.ammo;
        if (spec.kind == MissionKind.Bombing) me.bombs = spec.bombs;
        me.ammo = me.spec.ammo;
        me.jammed = false;
        me.gunHeat = 0f;
        if (mustRearm) sim.Raise(SimEventType.Rearmed, me.pos);
        // Back to OnGround so the next climb-out sets Outbound again.
        phase = SortiePhase.OnGround;
    }

    /// <summary>
    /// Is there a field at this spot? Through <see cref="DuelSim.FieldAt"/>, which is the
    /// simulation's own answer.
    /// </summary>
    private static bool FieldAt(DuelSim sim, Vec3 pos) => sim.FieldAt(pos) != null;

    /// <summary>
    /// The aircraft is down and stopped away from home, or wrecked: the sortie ends by where
    /// it came down.
    /// </summary>
    private void DownElsewhere(DuelSim sim)
    {
        var me = sim.player;
        machineWrecked = me.wrecked;
        downElsewhere = !spec.home.Contains(me.pos, Airfield.Apron);

        // Coming down on the enemy's side means capture.
        if (!spec.ourSide(me.pos.x, me.pos.z))
        {
            Fail(sim, "captured");
            return;
        }

        if (objectiveComplete)
        {
            phase = SortiePhase.Complete;
            sim.Raise(SimEventType.SortieComplete, me.pos);
            return;
        }

        // "forced" when down away from home, "wrecked" when the wreck is inside home's 35 m
        // margin.
        Fail(sim, downElsewhere ? "forced" : "wrecked");
    }

    private void Fail(DuelSim sim, string why)
    {
        phase = SortiePhase.Failed;
        failReason = why;
        sim.Raise(SimEventType.SortieFailed, sim.player.pos);
    }

    private void Complete(DuelSim sim)
    {
        objectiveComplete = true;
        Progress = 1f;
        // Only Outbound moves on; when completed on the ground the phase stays OnGround and the
        // climb-out test picks ReturnToBase.
        if (phase == SortiePhase.Outbound) phase = SortiePhase.ReturnToBase;
        sim.Raise(SimEventType.ObjectiveComplete, sim.player.pos);
    }

    // --- Intercepts ---------------------------------------------------------

    /// <summary>
    /// Announces the mission's twist, once.
    /// </summary>
    private void Show(DuelSim sim, Vec3 at)
    {
        if (twistShown) return;
        twistShown = true;
        sim.Raise(SimEventType.Twist, at, (int)spec.twist);
    }

    /// <summary>
    /// A mission's one complication, set off when its moment comes.
    /// </summary>
    private void Twists(DuelSim sim, float dt)
    {
        // Each twist fires at most once: Show sets twistShown, and a BomberTurnsBack with too few
        // bombers sets _twistSpent instead.
        if (twistShown || _twistSpent) return;
        var a = sim.player;
        switch (spec.twist)
        {
            case Twist.WindShift:
                if (objectiveComplete)
                {
                    _twistClock += dt;
                    if (_twistClock >= 6f)
                    {
                        // Reversing and strengthening the wind by a quarter: a 10 m/s tailwind
                        // home becomes a 12.5 m/s headwind.
                        sim.weather.wind *= -1.25f;
                        Show(sim, a.pos);
                    }
                }
                break;

            case Twist.EngineTrouble:
                // The engine clock only runs while airborne, so ten seconds of flight after the
                // objective, not ten seconds of time.
                if (objectiveComplete && a.Airborne)
                {
                    _twistClock += dt;
                    if (_twistClock >= 10f)
                    {
                        a.EngineTrouble(0.45f);
                        Show(sim, a.pos);
                    }
                }
                break;

            case Twist.UnmarkedGuns:
                // Announced the first time the player comes near one of the guns the
                // briefing did not mark.
                if (spec.unmarkedGunsFrom >= 0 && a.Airborne)
                    for (int i = spec.unmarkedGunsFrom; i < sim.guns.Count; i++)
                        if (!sim.guns[i].destroyed && (sim.guns[i].pos - a.pos).HorizontalLength < 1900f)
                        { Show(sim, sim.guns[i].pos); break; }
                break;

            case Twist.BomberTurnsBack:
                if (!_bombersUp || Progress < 0.18f) break;
                {
                    int reachable = 0, pick = -1;
                    for (int i = 0; i < sim.friends.Count && i < _bomberPilots.Count; i++)
                        if (!sim.friends[i].destroyed && !_bomberPilots[i].arrived) { reachable++; pick = i; }
                    // With one bomber left, turning it back would empty the escort, so the twist
                    // is dropped for good.
                    if (reachable < 2) { _twistSpent = true; break; }   // Nobody to confuse.

                    if (_bomberTurned == null || _bomberTurned.Length != sim.friends.Count)
                        _bomberTurned = new bool[sim.friends.Count];
                    // pick is the last reachable bomber found, never the lead; TurnedBack then
                    // keeps it out of losses and LeadBomber.
                    _bomberTurned[pick] = true;

                    var plane = sim.friends[pick];
                    var quit = new RoutePilot
                    {
                        offset = Vec3.Zero,
                        route = { plane.pos },
                        throttle = 0.6f,
                        next = 1,   // Heads straight for the second point, towards home.
                    };
                    // Home for the quitter is 6 km back from the route start, away from the enemy
                    // side, at the bomber's own height.
                    Vec3 home = spec.route[0] - spec.enemySide * 6000f;
                    quit.route.Add(new Vec3(home.x, plane.pos.y, home.z));
                    plane.pilot = quit;
                    plane.EngineTrouble(0.3f);
                    Show(sim, plane.pos);
                }
                break;
        }
    }

    /// <summary>Did this bomber decide to go home rather than bomb: it is not one you shot down.</summary>
    public bool TurnedBack(int bomber) =>
        _bomberTurned != null && bomber >= 0 && bomber < _bomberTurned.Length && _bomberTurned[bomber];

    public bool RaidUp => _raidUp;
    public int Raiders => _raiders.Count;

    /// <summary>Has this aircraft stopped being part of the mission: gone for home, or bombed?</summary>
    public bool OutOfIt(Aircraft a)
    {
        for (int i = 0; i < _raiders.Count; i++)
            if (_raiders[i] == a) return _raiderTurned != null && (_raiderTurned[i] || _raiderBombed[i]);
        foreach (var e in spec.enemies)
            if (e.escort && e.plane == a) return _escortsHome;
        return false;
    }

    public bool IsRaider(Aircraft a)
    {
        for (int i = 0; i < _raiders.Count; i++) if (_raiders[i] == a) return true;
        return false;
    }

    /// <summary>The first raider still pressing on, or null.</summary>
    public Aircraft LeadRaider
    {
        get
        {
            for (int i = 0; i < _raiders.Count; i++)
                if (!_raiders[i].destroyed && !_raiders[i].parked && !_raiderTurned[i] && !_raiderBombed[i])
                    return _raiders[i];
            return null;
        }
    }

    /// <summary>
    /// The wingmen are put up in formation behind the player, in pairs either side.
    /// </summary>
    private void WingmenComeUp(DuelSim sim)
    {
        _wingUp = true;
        var me = sim.player;
        var fwd = me.Forward.Horizontal;
        fwd = fwd.SqrLength > 1e-4f ? fwd.Normalized : Vec3.Forward;
        var right = Vec3.Cross(Vec3.Up, fwd);

        for (int i = 0; i < sim.friends.Count; i++)
        {
            var f = sim.friends[i];
            // Friends fill ranks in pairs: i 0 and 1 are rank 1, i 2 and 3 rank 2; even indices go
            // left.
            int rank = 1 + i / 2;
            var slot = new Vec3((i % 2 == 0 ? -1f : 1f) * 45f * rank, 6f * rank, -55f * rank);
            // The lateral offset is doubled and everyone sits a further 130 m back, so rank 1
            // starts 90 m aside and 185 m behind.
            var p = me.pos + right * (2f * slot.x) + fwd * (slot.z - 130f);
            // Never closer than 45 m above the terrain under the slot, whatever the player's
            // height.
            p.y = MathF.Max(me.pos.y + slot.y, sim.terrain.HeightAt(p.x, p.z) + 45f);
            // Starts at least 1.6 times stall speed, so a wingman put up behind a slow climbing
            // player does not stall.
            f.Reset(p, me.HeadingDeg, MathF.Max(me.airspeed, 1.6f * f.spec.stallSpeed));
            f.vel += sim.Wind;
            // Fighters, not bombers: somewhat less damage than listed.
            f.damageTakenScale = 0.8f;
            f.pilot = new WingPilot(
                new AcePilot((spec.wingAce ?? AceLibrary.Novice()).Clone(), sim.rng.NextUInt() | 1u)
                { difficultyAim = 1f, difficultyReaction = 1f },
                me, slot, spec.home.centre) { underOrders = true };
            f.pilot.Reset();
        }
        sim.Raise(SimEventType.FriendArrived, me.pos);
    }

    /// <summary>
    /// The raiders come up short of the start of the route and fly it in a loose section,
    /// each a little back and to one side of the one ahead; any escort flies above and
    /// behind the lead raider.
    /// </summary>
    private void RaidSetsOut(DuelSim sim)
    {
        _raidUp = true;
        var fwd = spec.route.Count > 1 ? (spec.route[1] - spec.route[0]).Horizontal.Normalized : Vec3.Forward;
        var right = Vec3.Cross(Vec3.Up, fwd);
        float heading = MathF.Atan2(fwd.x, fwd.z) * FMath.Rad2Deg;
        if (heading < 0f) heading += 360f;

        for (int i = 0; i < _raiders.Count; i++)
        {
            var a = _raiders[i];
            // The lead (i 0) has rank 0 and flies the route itself; i 1 and 2 are rank 1, either
            // side, 75 m back.
            int rank = (i + 1) / 2;
            var slot = -fwd * (75f * rank) + right * (65f * rank * (i % 2 == 1 ? 1f : -1f)) + Vec3.Up * (8f * rank);
            a.Reset(spec.route[0] - fwd * 900f + slot, heading, 0.62f * a.spec.topSpeed);
            a.vel += sim.Wind;
            // Raiders take half damage.
            a.damageTakenScale = 0.5f;
            var pilot = new RoutePilot { offset = slot, throttle = 0.55f, next = 0 };
            pilot.route.AddRange(spec.route);
            // Copied to a local so each closure keeps its own raider index rather than the loop
            // variable.
            int idx = i;
            // `passed` receives the index of the point just reached.
            pilot.passed = (point) => { if (point == spec.bombAt) RaiderBombs(sim, idx); };
            a.pilot = pilot;
            _raiderPilots.Add(pilot);
        }

        // The escort comes up with the raid, above and behind its lead.
        int n = 0;
        foreach (var e in spec.enemies)
        {
            if (!e.escort) continue;
            var p = _raiders.Count > 0 ? _raiders[0].pos : spec.route[0];
            p += Vec3.Up * (170f + 45f * n) - fwd * (160f + 70f * n) + right * ((n % 2 == 0 ? 1f : -1f) * 150f);
            e.plane.Reset(p, heading, 0.75f * e.plane.spec.topSpeed);
            e.plane.vel += sim.Wind;
            e.plane.pilot?.Reset();
            // Escorts are marked arrived here because Arrivals skips them and Launch never places
            // them.
            e.arrived = true;   // It is up once they are, not on the player's `progress` pace.
            n++;
        }

        sim.Raise(SimEventType.EnemySighted, spec.route[0], _raiders.Count > 0 ? _raiders[0].id : 0);
        if (spec.twist == Twist.MoreRaiders) Show(sim, spec.route[0]);
    }

    /// <summary>
    /// A raider that reaches its bombing point drops its load on the target, unless it is
    /// down, turned back or has bombed already.
    /// </summary>
    private void RaiderBombs(DuelSim sim, int i)
    {
        var a = _raiders[i];
        // Checking _raiderTurned stops a raider that gave up from still bombing when its route
        // point is passed.
        if (a.destroyed || _raiderTurned[i] || _raiderBombed[i] || spec.target == null) return;
        _raiderBombed[i] = true;
        for (int k = 0; k < 2; k++)   // A small load each, not a sticks-worth.
            sim.BombBurst(spec.target.pos + new Vec3(sim.rng.Range(-20f, 20f), 0f, sim.rng.Range(-20f, 20f)), a.id);
    }

    /// <summary>
    /// Sends an aircraft home: back to the start of the raid's route at the highest of its
    /// own height and the route's, then on away from the home field.
    /// </summary>
    private void SendHome(Aircraft a, Vec3 offset)
    {
        var quit = new RoutePilot { offset = offset, throttle = 0.9f, next = 1 };
        // The first point is the current position less the offset, and next is 1, so the pilot
        // heads straight to the route start.
        quit.route.Add(a.pos - offset);
        float h = a.pos.y;
        foreach (var p in spec.route) h = MathF.Max(h, p.y);
        var homeFirst = new Vec3(spec.route[0].x, h, spec.route[0].z);
        var wayBack = (spec.route[0] - spec.home.centre).Horizontal;
        // If the route begins at the home centre there is no direction, so it falls back to away
        // from the enemy side.
        wayBack = wayBack.SqrLength > 1f ? wayBack.Normalized : -spec.enemySide;
        quit.route.Add(homeFirst);
        quit.route.Add(homeFirst + wayBack * 9000f);
        a.pilot = quit;
        a.target = null;
    }

    private void Raid(DuelSim sim, float dt)
    {
        var me = sim.player;
        if (me.Airborne) _airTime += dt;

        // Wingmen go up once the player is.
        if (!_wingUp && sim.friends.Count > 0 && me.Airborne && sim.AltitudeAboveGround(me) > 25f)
            WingmenComeUp(sim);

        if (!_raidUp && _airTime > spec.raidDelay) RaidSetsOut(sim);

        if (_raidUp)
        {
            // A raider damaged badly enough turns for home; one that has turned or bombed is
            // put away once it is far from the player.
            for (int i = 0; i < _raiders.Count; i++)
            {
                var a = _raiders[i];
                if (a.destroyed || a.parked) continue;

                if (!_raiderTurned[i] && !_raiderBombed[i])
                {
                    float lost = 1f - (a.airframeHealth / a.spec.airframeHealth);
                    float engine = 1f - (a.engineHealth / a.spec.engineHealth);
                    // A raider gives up when either airframe or engine loss passes raiderGivesUp:
                    // at 0.6, 61% airframe damage turns it.
                    if (lost > spec.raiderGivesUp || engine > spec.raiderGivesUp)
                    {
                        _raiderTurned[i] = true;
                        SendHome(a, _raiderPilots[i].offset);
                        sim.Raise(SimEventType.RaiderTurnedBack, a.pos, i);
                    }
                }

                if (_raiderTurned[i] || _raiderBombed[i])
                {
                    float d = (a.pos - me.pos).HorizontalLength;
                    // Only raiders out of the fight are parked, and only beyond 4.5 km of the
                    // player.
                    if (d > 4500f) a.Park();
                }
            }

            // When the raiders are beaten the escort has nothing to guard and should be
            // allowed to get away.
            if (objectiveComplete && !_escortsHome)
            {
                _escortsHome = true;
                foreach (var e in spec.enemies)
                    if (e.escort && !e.plane.destroyed && !e.plane.parked) SendHome(e.plane, Vec3.Zero);
            }
            if (_escortsHome)
                foreach (var e in spec.enemies)
                {
                    if (!e.escort || e.plane.destroyed || e.plane.parked) continue;
                    if ((e.plane.pos - me.pos).HorizontalLength > 4500f) e.plane.Park();
                }
        }

        // Once a second each wingman picks a target: an escort on his own tail first, then
        // the nearest of the raid, alternating between escorts and raiders. Nothing once the
        // objective is done.
        _wingTimer -= dt;
        if (_wingUp && _wingTimer <= 0f)
        {
            _wingTimer = 1f;
            for (int i = 0; i < sim.friends.Count; i++)
            {
                var f = sim.friends[i];
                if (f.destroyed || f.parked) continue;
                f.target = objectiveComplete ? null
                    : ScoutOn(sim, f) ?? NearestOfTheRaid(f.pos, i % 2 == 0) ?? NearestOfTheRaid(f.pos, i % 2 == 1);
            }
        }

        // Mid-mission losses are reported.
        int friendsLost = 0;
        foreach (var f in sim.friends) if (f.destroyed) friendsLost++;
        // FriendLost carries the total lost so far, raised only when it rises.
        if (friendsLost > wingmenLost) sim.Raise(SimEventType.FriendLost, me.pos, friendsLost);
        wingmenLost = friendsLost;
    }

    /// <summary>
    /// The nearest escort still up, within 350 m, that is after this wingman.
    /// </summary>
    private Aircraft ScoutOn(DuelSim sim, Aircraft f)
    {
        Aircraft best = null;
        float best2 = 350f * 350f;
        foreach (var e in spec.enemies)
        {
            if (!e.escort || !e.arrived) continue;
            var p = e.plane;
            if (p.destroyed || p.parked || p.onGround) continue;
            // Only an escort whose quarry is this wingman counts, and within 350 m, compared
            // squared.
            if (sim.QuarryOf(p) != f) continue;

            float d2 = (p.pos - f.pos).SqrLength;
            if (d2 < best2) { best = p; best2 = d2; }
        }
        return best;
    }

    private Aircraft NearestOfTheRaid(Vec3 from, bool escort)
    {
        Aircraft best = null;
        float best2 = float.MaxValue;
        if (escort)
        {
            foreach (var e in spec.enemies)
            {
                if (!e.escort || !e.arrived || e.plane.destroyed || e.plane.parked || e.plane.onGround) continue;
                float d2 = (e.plane.pos - from).SqrLength;
                if (d2 < best2) { best = e.plane; best2 = d2; }
            }
        }
        else
        {
            for (int i = 0; i < _raiders.Count; i++)
            {
                var a = _raiders[i];
                if (a.destroyed || a.parked || a.onGround || _raiderTurned[i] || _raiderBombed[i]) continue;
                float d2 = (a.pos - from).SqrLength;
                if (d2 < best2) { best = a; best2 = d2; }
            }
        }
        return best;
    }

    private void BombersComeUp(DuelSim sim)
    {
        _bombersUp = true;
        var fwd = spec.route.Count > 1 ? (spec.route[1] - spec.route[0]).Horizontal.Normalized : Vec3.Forward;
        var right = Vec3.Cross(Vec3.Up, fwd);

        float heading = MathF.Atan2(fwd.x, fwd.z) * FMath.Rad2Deg;
        for (int i = 0; i < sim.friends.Count; i++)
        {
            var f = sim.friends[i];
            // The lead bomber (i 0) has no sideways offset; later ones alternate sides, 90 m
            // further back each.
            var slot = -fwd * (90f * i) + right * (55f * (i % 2 == 0 ? 1f : -1f) * (i > 0 ? 1f : 0f)) + Vec3.Up * (12f * i);
            f.Reset(spec.route[0] - fwd * 900f + slot, heading < 0 ? heading + 360 : heading, 0.62f * f.spec.topSpeed);
            f.vel += sim.Wind;

            // The bombers are the mission: they take a little under half the listed damage.
            f.damageTakenScale = 0.45f;

            var pilot = new RoutePilot { offset = slot, throttle = 0.5f, next = 0 };
            pilot.route.AddRange(spec.route);
            int bombAt = spec.bombAt;
            pilot.passed = (index) =>
            {
                if (index == bombAt && spec.target != null)
                    sim.BombBurst(spec.target.pos + new Vec3(sim.rng.Range(-18f, 18f), 0f, sim.rng.Range(-18f, 18f)), f.id);
            };
            f.pilot = pilot;
            _bomberPilots.Add(pilot);
        }
        sim.Raise(SimEventType.FriendArrived, spec.route[0]);
    }

    // --- Arrivals and the objective ------------------------------------------

    private void Launch(DuelSim sim, MissionEnemy e, Aircraft quarry)
    {
        e.arrived = true;
        var fwd = spec.enemySide;
        var right = Vec3.Cross(Vec3.Up, fwd);

        int slot = 0;
        // Counted after this enemy was marked arrived, so the first launched has slot 1 and goes
        // right, 180 m aside.
        foreach (var o in spec.enemies) if (o.arrived) slot++;
        var start = quarry.pos + fwd * 1700f + right * ((slot % 2 == 0 ? 1f : -1f) * 180f * ((slot + 1) / 2));
        if (e.arrive == Arrive.OnTheWayHome)
        {
            var back = (quarry.pos - spec.home.centre).Horizontal;
            back = back.SqrLength > 1 ? back.Normalized : spec.enemySide;
            // An enemy met on the way home is placed 700 m out from home along the player's line
            // back, not ahead of the enemy side.
            start = spec.home.centre + back * 700f + right * 250f;
        }
        // Above the quarry, never lower than MinArrivalHeight above the ground, and below any
        // cloud deck.
        float floor = sim.terrain.HeightAt(start.x, start.z) + MinArrivalHeight;
        start.y = MathF.Max(quarry.pos.y + 80f + 40f * slot, floor);
        // The deck cap is applied last, so it can put the enemy below the height floor.
        if (sim.weather.HasDeck) start.y = MathF.Min(start.y, sim.weather.deckBase - 120f);

        var to = (quarry.pos - start).Horizontal;
        float h = MathF.Atan2(to.x, to.z) * FMath.Rad2Deg;
        e.plane.Reset(start, h < 0 ? h + 360 : h, 0.8f * e.plane.spec.topSpeed);
        e.plane.vel += sim.Wind;
        // A bomber hunter is given its quarry; the others pick their own target.
        e.plane.target = e.huntsBombers ? quarry : null;
        e.plane.pilot?.Reset();
        if (e.plane.pilot is AcePilot ace)
            ace.ownGround = e.arrive == Arrive.OnTheWayHome ? new Vec3(spec.home.centre.x, 0, spec.home.centre.z) : null;

        sim.Raise(SimEventType.EnemySighted, start, e.plane.id);
        if (e.surprise || spec.twist == Twist.BetterMount) Show(sim, start);
    }

    private Aircraft LeadBomber(DuelSim sim)
    {
        for (int i = 0; i < sim.friends.Count; i++)
            if (!sim.friends[i].destroyed && !sim.friends[i].parked && !TurnedBack(i)) return sim.friends[i];
        return null;
    }

    private void Arrivals(DuelSim sim)
    {
        var me = sim.player;
        if (!me.Airborne) return;

        foreach (var e in spec.enemies)
        {
            if (e.arrived || e.escort) continue;   // Escorts come up with the raid (`RaidSetsOut`).
            // The quarry is the lead bomber for an enemy sent after the bombers, and the
            // player otherwise.
            var quarry = e.huntsBombers ? (LeadBomber(sim) ?? me) : me;
            bool time = e.arrive switch
            {
                Arrive.AtObjective => (quarry.pos - spec.objective).HorizontalLength < spec.meetRadius,
                Arrive.OnTheWayHome => objectiveComplete && (me.pos - spec.home.centre).HorizontalLength < 2600f,
                _ => Progress >= e.progress,
            };
            if (time) Launch(sim, e, quarry);
        }
    }

    private void Judge(DuelSim sim, float dt)
    {
        var me = sim.player;
        switch (spec.kind)
        {
            case MissionKind.Dogfight:
            {
                int total = 0, down = 0;
                foreach (var e in spec.enemies)
                {
                    if (!e.mustFall) continue;
                    total++;
                    if (e.arrived && e.plane.destroyed) down++;
                }
                // Only enemies marked mustFall count; with none, the objective can never complete.
                Progress = total > 0 ? (float)down / total : 0f;
                if (total > 0 && down == total) Complete(sim);
                break;
            }
            case MissionKind.Reconnaissance:
            {
                // Over the target, below the ceiling for photographs but not skimming the
                // ground; plates are exposed only while flying steady and clear of cloud.
                float agl = sim.AltitudeAboveGround(me);
                overTarget = me.Airborne
                             && (me.pos - spec.objective).HorizontalLength < spec.reconRadius
                             && agl < spec.reconCeiling
                             && agl > 60f;
                bool steady = MathF.Abs(me.Bank) < spec.reconBankLimitDeg * FMath.Deg2Rad
                              && !me.inCloud && !me.inMist;
                if (overTarget && steady)
                {
                    _plateTimer += dt;
                    if (_plateTimer >= spec.plateSeconds)
                    {
                        _plateTimer = 0f;
                        platesExposed++;
                        sim.Raise(SimEventType.PlateExposed, me.pos, platesExposed);
                    }
                }
                // Exposures above the needed count still set Progress over 1 for that frame only,
                // since Judge then stops running.
                Progress = (float)platesExposed / spec.plates;
                if (platesExposed >= spec.plates) Complete(sim);
                break;
            }
            case MissionKind.Bombing:
                // Assumes a Bombing spec always has a target.
                Progress = 1f - FMath.Clamp01(spec.target.health / spec.target.fullHealth);
                if (spec.target.destroyed) Complete(sim);
                break;

            case MissionKind.Intercept:
                if (_raidUp)
                {
                    int down = 0, gone = 0, bombing = 0, coming = 0;
                    for (int i = 0; i < _raiders.Count; i++)
                    {
                        if (_raiders[i].destroyed) down++;
                        else if (_raiderTurned[i]) gone++;
                        else if (_raiderBombed[i]) bombing++;
                        else coming++;
                    }
                    raidersDown = down;
                    raidersTurned = gone;
                    raidersBombed = bombing;
                    raidersComing = coming;
                    // Raiders that turned back count as progress; those that bombed do not, nor do
                    // they block completion.
                    Progress = _raiders.Count > 0 ? (float)(down + gone) / _raiders.Count : 0f;

                    // Bombs on the target is the objective failing, not the raid.
                    if (spec.target != null && spec.target.destroyed) { Fail(sim, "target"); break; }
                    // The raid is beaten when none of it is still coming on.
                    if (coming == 0) Complete(sim);
                }
                break;

            case MissionKind.Escort:
            {
                float travelled = 0f;
                for (int i = 0; _bombersUp && i < _bomberPilots.Count; i++)
                {
                    // Assumes the bomber pilots line up with sim.friends by index, as
                    // BombersComeUp adds them.
                    if (sim.friends[i].destroyed) continue;

                    var p = _bomberPilots[i];
                    float along = 0f;
                    for (int s = 1; s < Math.Min(p.next, spec.route.Count); s++)
                        along += (spec.route[s] - spec.route[s - 1]).HorizontalLength;
                    // The part of the current leg already flown.
                    if (!p.arrived && p.next < spec.route.Count && p.next >= 1)
                    {
                        float leg = (spec.route[p.next] - spec.route[p.next - 1]).HorizontalLength;
                        // The remaining distance to the slot at the next point is taken off the
                        // leg length, clamped between 0 and the leg.
                        along += FMath.Clamp(leg - (spec.route[p.next] + p.offset - sim.friends[i].pos).HorizontalLength, 0f, leg);
                    }
                    // Progress follows the bomber furthest along, not the average.
                    travelled = MathF.Max(travelled, along);
                }
                Progress = _routeLength > 1 ? FMath.Clamp01(travelled / _routeLength) : 0f;
                break;
            }
        }
    }

    private void Bombers(DuelSim sim)
    {
        if (spec.kind != MissionKind.Escort || !_bombersUp) return;

        int remaining = 0, arrived = 0, lost = 0;
        for (int i = 0; i < sim.friends.Count; i++)
        {
            var f = sim.friends[i];
            if (TurnedBack(i))
            {
                // A bomber that turned back is not a loss, and is put away once it is far
                // enough from the player.
                if (!f.destroyed && !f.parked && (f.pos - sim.player.pos).HorizontalLength > 4500f) f.Park();
                continue;
            }
            if (f.destroyed) { lost++; continue; }
            remaining++;
            if (_bomberPilots[i].arrived)
            {
                arrived++;
                if (!f.parked && (f.pos - sim.player.pos).HorizontalLength > 4500f) f.Park();
            }
        }
        {
            var lead = LeadBomber(sim);
            // The arena centre follows the lead bomber at ground level until the objective is met.
            if (lead != null && !objectiveComplete) sim.arenaCentre = new Vec3(lead.pos.x, 0, lead.pos.z);
        }
        if (lost > bombersLost) sim.Raise(SimEventType.FriendLost, sim.player.pos, lost);
        if (arrived > bombersArrived) sim.Raise(SimEventType.FriendArrived, sim.player.pos, arrived);
        bombersLost = lost;
        bombersArrived = arrived;

        if (objectiveComplete) return;
        // Turned-back bombers count neither as remaining nor as lost, so the escort completes once
        // every bomber still flying has arrived.
        if (remaining == 0) Fail(sim, "bombers");
        else if (arrived == remaining) Complete(sim);
    }
}
