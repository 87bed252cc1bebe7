/*
 * These tests run the flight library through DuelSim and MissionRun, with no input from a player:
 * AcePilot and SortiePilot fly the machines, and a handful of direct calls check arrival judging,
 * damage, gun jams, weather raising and how sorties end. The helpers always build a sim in the
 * same order. They create it, set weather and clouds, assign pilots, then call Begin, and only
 * after that step it at FixedDt. Several tests turn rulesEnabled off so the duel's own rules
 * cannot end the run while physics or guns are checked. Every sim and pilot is given a fixed seed.
 */
using System.Linq;
using Barnstormer.Flight;
using Xunit;

namespace Barnstormer.Tests
{
    /// <summary>The flight library as the game joins it: duels, career sorties, weather, and the rules they rest on.</summary>
    public class FlightTests
    {
        /// <summary>A sortie from a home field to a point to be photographed, the enemy's side beyond z 4400.</summary>
        static MissionSpec ReconSpec()
        {
            // The objective lies at z 5450, beyond the 4400 line that ourSide draws, so it sits on
            // the enemy's side. The home field at the origin is on ours. The take-off heading of
            // 180 differs from the field's heading of 0.
            var spec = new MissionSpec
            {
                kind = MissionKind.Reconnaissance,
                home = new Airfield { centre = Vec3.Zero, headingDeg = 0f, halfLength = 320f, halfWidth = 205f },
                takeoffHeadingDeg = 180f,
                objective = new Vec3(-1500f, 0f, 5450f),
                ourSide = (x, z) => z < 4400f,
            };
            // This second field has an east-west strip (heading 90) and is much narrower than home
            // (half width 85 against 205). The landAt test sends the pilot here and checks the
            // machine stops inside it.
            spec.otherFields.Add(new Airfield { id = "other", centre = new Vec3(2500f, 0f, -1500f), headingDeg = 90f, halfLength = 300f, halfWidth = 85f });
            return spec;
        }

        /// <summary>
        /// MissionRun.Create builds the sim from the spec with a Camel and seed 11. Weather and
        /// clouds are replaced afterwards, and Begin runs last, once the pilot is in place.
        /// </summary>
        static DuelSim Sortie(MissionSpec spec, IPilot pilot)
        {
            var sim = MissionRun.Create(spec, AircraftLibrary.Camel(), 11u);
            sim.weather = WeatherLibrary.Clear();
            // The wind is set on the weather object that Clear just returned, so it has to come
            // after that assignment or it would be replaced with it.
            sim.weather.wind = new Vec3(0f, 0f, 3f);
            sim.clouds = WeatherLibrary.Banks("clear");
            sim.playerPilot = pilot;
            sim.Begin(1600f, 1700f);
            return sim;
        }

        /// <summary>
        /// Each pass advances one FixedDt step with default input. The loop stops either once the
        /// seconds are used up or as soon as the sim reports any outcome, so a finished sortie is
        /// not stepped further.
        /// </summary>
        static void Fly(DuelSim sim, float seconds)
        {
            for (float t = 0f; t < seconds && sim.outcome == DuelOutcome.None; t += DuelSim.FixedDt)
                sim.Step(DuelSim.FixedDt, default);
        }

        /// <summary>A duel flown to its end by the autopilot; someone falls and hits were scored.</summary>
        static void Duel(string aceId, string weather, bool pair)
        {
            // The enemy's machine is looked up from the ace's own aircraftId, so each ace flies
            // its own type. A pair adds a Fokker Dr.I as a third machine, flown by LenzGeorg with
            // its own seed.
            AceProfile ace = AceLibrary.ById(aceId);
            var sim = new DuelSim(AircraftLibrary.Camel(), AircraftLibrary.ById(ace.aircraftId), 3u,
                pair ? AircraftLibrary.FokkerDrI() : null);
            sim.weather = WeatherLibrary.ById(weather);
            sim.clouds = WeatherLibrary.Banks(weather);
            // The ground rolls between -60 and +60 m: a sine along x with a 700 m scale times a
            // cosine along z with a 900 m scale.
            sim.terrain = new FuncTerrain((x, z) => 60f * System.MathF.Sin(x / 700f) * System.MathF.Cos(z / 900f));
            sim.enemyPilot = new AcePilot(ace, 22u);
            if (pair) sim.enemy2Pilot = new AcePilot(AceLibrary.LenzGeorg(), 33u);
            // The player's seat is flown by the autopilot profile as well, so the duel is decided
            // entirely by pilots and the default input passed to Step is never needed.
            sim.playerPilot = new AcePilot(AceLibrary.Autopilot(), 5u);
            sim.Begin(1600f, 1700f);
            // The budget runs 10 s past the time limit, so a duel that fails to end on time would
            // show up in the next assertion. That assertion allows one step of overshoot.
            Fly(sim, sim.timeLimit + 10f);
            Assert.True(sim.time <= sim.timeLimit + DuelSim.FixedDt);
            Assert.Contains(sim.outcome, new[] { DuelOutcome.PlayerWon, DuelOutcome.PlayerLost });
            // Hits are summed over every aircraft in all, so a duel counts as fought when either
            // side scored.
            Assert.True(sim.all.Sum(a => a.roundsHit) > 0);
        }

        [Fact]
        public void DuelAgainstAnAceEndsWithAFall()
        {
            Duel("wolff", "rain", false);
        }

        [Fact]
        public void DuelAgainstAPairEndsWithAFall()
        {
            Duel("lenz_f", "mist", true);
        }

        [Fact]
        public void RearGunnerBurstIsTheGunnersNotThePilots()
        {
            // The LVG's rear gun is the one expected to fire. The player is set 150 m straight
            // behind it along its forward axis, with the same rotation and velocity, so it stays
            // in that arc for the 120 steps.
            var sim = new DuelSim(AircraftLibrary.Camel(), AircraftLibrary.LVG(), 4u);
            sim.rulesEnabled = false;
            sim.Begin();
            sim.player.pos = sim.enemy.pos - sim.enemy.Forward * 150f;
            sim.player.rot = sim.enemy.rot;
            sim.player.vel = sim.enemy.vel;
            var seen = new System.Collections.Generic.List<SimEventType>();
            for (int i = 0; i < 120; i++)
            {
                sim.Step(DuelSim.FixedDt, default);
                // Events are gathered after every step and kept only when they belong to the enemy
                // machine.
                seen.AddRange(sim.events.Where(e => e.aircraftId == sim.enemy.id).Select(e => e.type));
            }
            // The enemy's shots must show up as GunnerFired and never as Fired, so the burst is
            // credited to the gunner and not to the pilot.
            Assert.Contains(SimEventType.GunnerFired, seen);
            Assert.DoesNotContain(SimEventType.Fired, seen);
        }

        [Fact]
        public void SortieFlownBySortiePilotCompletesAfterLandingAtHome()
        {
            // With seed 34 and 900 s of flight, the SortiePilot has to take off, photograph the
            // objective, come back and stop on the home field.
            var sim = Sortie(ReconSpec(), new SortiePilot(34u));
            Fly(sim, 900f);
            MissionRun run = sim.mission;
            Assert.Equal(SortiePhase.Complete, run.phase);
            Assert.Equal(DuelOutcome.PlayerWon, sim.outcome);
            // A finished reconnaissance run is expected to have exposed exactly six plates.
            Assert.Equal(6, run.platesExposed);
            Assert.False(run.downElsewhere);
            Assert.False(run.machineWrecked);
            Assert.True(run.spec.home.Contains(sim.player.pos));
        }

        [Fact]
        public void SortiePilotLandsAtTheFieldItIsSentTo()
        {
            var spec = ReconSpec();
            // The pilot is sent to the second field instead of home. The sortie still completes,
            // but it is marked as down elsewhere.
            var sim = Sortie(spec, new SortiePilot(34u) { landAt = spec.otherFields[0] });
            Fly(sim, 900f);
            Assert.Equal(SortiePhase.Complete, sim.mission.phase);
            Assert.True(sim.mission.downElsewhere);
            // The check passes Airfield.Apron to Contains, so the machine may stop in that extra
            // ground around the strip and still count as on this field.
            Assert.True(spec.otherFields[0].Contains(sim.player.pos, Airfield.Apron));
        }

        [Fact]
        public void SortiePilotThatCrashesOnTheWayHomeFailsTheSortie()
        {
            // The objective is still achieved here, yet a crash on the way back turns the phase to
            // Failed with the reason "lost".
            var sim = Sortie(ReconSpec(), new SortiePilot(34u) { crashOnReturn = true });
            Fly(sim, 900f);
            Assert.True(sim.mission.objectiveComplete);
            Assert.Equal(SortiePhase.Failed, sim.mission.phase);
            Assert.Equal("lost", sim.mission.failReason);
        }

        [Fact]
        public void StormRaisesLightningAndRaisedLiftsDeckAndMist()
        {
            var sim = new DuelSim(AircraftLibrary.Camel(), AircraftLibrary.AlbatrosDV(), 9u);
            sim.weather = WeatherLibrary.Thunderstorm();
            sim.clouds = WeatherLibrary.Banks("storm");
            sim.rulesEnabled = false;
            sim.Begin();
            int strikes = 0;
            // The test flies 3000 steps of storm with the rules off and counts the Lightning
            // events from each step. At least two strikes must happen.
            for (int i = 0; i < 3000; i++)
            {
                sim.Step(DuelSim.FixedDt, default);
                strikes += sim.events.Count(e => e.type == SimEventType.Lightning);
            }
            Assert.True(strikes >= 2);

            // Raised shifts the cloud deck's base and top up by the same amount. For example,
            // raising by 400 moves both deckBase and deckTop up 400. The storm's deck base must
            // also equal the StormDeck constant.
            Weather storm = WeatherLibrary.Thunderstorm(), raised = storm.Raised(400f);
            Assert.Equal(storm.deckBase + 400f, raised.deckBase);
            Assert.Equal(storm.deckTop + 400f, raised.deckTop);
            Assert.Equal(WeatherLibrary.StormDeck, storm.deckBase);
            // Raising mist by 300 must give a mist top of 550, and mist has no deck after the
            // shift.
            Weather mist = WeatherLibrary.Mist().Raised(300f);
            Assert.Equal(550f, mist.mistTop);
            Assert.False(mist.HasDeck);
        }

        /// <summary>The player a metre over flat ground, heading north, at a speed and a sink rate.</summary>
        static DuelSim Arriving(float speed, float sink, bool full = false)
        {
            // Seed 1 is used and the rules are off. Reset puts the machine at 1 m, heading 0, at
            // the given speed. The velocity is then overwritten so the machine moves along +z at
            // that speed while sinking at the sink rate. The full flag switches to the full flight
            // model.
            var sim = new DuelSim(AircraftLibrary.Camel(), AircraftLibrary.AlbatrosDV(), 1u);
            sim.rulesEnabled = false;
            sim.Begin();
            Aircraft me = sim.player;
            me.Reset(new Vec3(0f, 1f, 0f), 0f, speed);
            me.vel = new Vec3(0f, -sink, speed);
            me.fullModel = full;
            return sim;
        }

        [Fact]
        public void ArrivalsAreJudgedLandingWreckOrCrash()
        {
            // At 26 m/s forward, a sink of 1.5 lands cleanly with an out value of 0. A sink of
            // 5.35 is a wreck with severity about 0.5 (checked to two places). A sink of 9 is a
            // crash.
            var soft = Arriving(26f, 1.5f);
            Assert.Equal(DuelSim.Arrival.Landing, soft.JudgeArrival(soft.player, out float clean));
            Assert.Equal(0f, clean);
            var hard = Arriving(26f, 5.35f);
            Assert.Equal(DuelSim.Arrival.Wreck, hard.JudgeArrival(hard.player, out float severity));
            Assert.Equal(0.5f, severity, 2);
            var dive = Arriving(26f, 9f);
            Assert.Equal(DuelSim.Arrival.Crash, dive.JudgeArrival(dive.player, out _));
            // The full model has 70% of the sink allowance.
            var full = Arriving(26f, 3f, full: true);
            Assert.Equal(DuelSim.Arrival.Wreck, full.JudgeArrival(full.player, out _));
            // Steep ground turns a clean touchdown into a wreck.
            var steep = Arriving(26f, 1.5f);
            // The ground rises 0.5 m per metre along x. Even at the gentle sink of 1.5 this gives
            // a wreck, and the out value is then exactly SteepGround.
            steep.terrain = new FuncTerrain((x, z) => 0.5f * x);
            Assert.Equal(DuelSim.Arrival.Wreck, steep.JudgeArrival(steep.player, out float slope));
            Assert.Equal(DuelSim.SteepGround, slope);
        }

        [Fact]
        public void TouchingDownLandsOrWrecksTheMachine()
        {
            // With gear (canLand), a soft touchdown ends one step later taxiing and raises a
            // Touchdown event.
            var soft = Arriving(26f, 1.5f);
            soft.player.canLand = true;
            soft.Step(DuelSim.FixedDt, default);
            Assert.True(soft.player.taxiing);
            Assert.Contains(soft.events, e => e.type == SimEventType.Touchdown);

            var hard = Arriving(26f, 5.35f);
            hard.player.canLand = true;
            hard.Step(DuelSim.FixedDt, default);
            // A hard touchdown leaves the machine wrecked but not destroyed, and raises
            // CrashLanded.
            Assert.True(hard.player.wrecked);
            Assert.False(hard.player.destroyed);
            Assert.Contains(hard.events, e => e.type == SimEventType.CrashLanded);

            var noGear = Arriving(26f, 1.5f);
            noGear.player.canLand = false;
            // Without gear, the machine is lowered from 1 m to 0.5 m. One step then destroys it
            // with the cause Crashed.
            noGear.player.pos.y = 0.5f;
            noGear.Step(DuelSim.FixedDt, default);
            Assert.True(noGear.player.destroyed);
            Assert.Equal(DestroyCause.Crashed, noGear.player.cause);
        }

        [Fact]
        public void DamageDestroysByTheZoneHit()
        {
            var engine = new Aircraft(AircraftLibrary.Camel(), 0);
            // ApplyDamage returns true on the hit that brings the machine down. A later hit on a
            // machine already down returns false and keeps the first cause.
            Assert.True(engine.ApplyDamage(HitZone.Engine, 1000f));
            Assert.Equal(DestroyCause.ShotDown, engine.cause);
            Assert.False(engine.ApplyDamage(HitZone.Airframe, 1000f));   // Already down.

            // Damage taken while overspeedTimer is above zero gives BrokeUp, whereas the same
            // airframe damage on a wing with no overspeed gives Crashed.
            var overspeed = new Aircraft(AircraftLibrary.Camel(), 0) { overspeedTimer = 1f };
            overspeed.ApplyDamage(HitZone.Airframe, 1000f);
            Assert.Equal(DestroyCause.BrokeUp, overspeed.cause);

            var wing = new Aircraft(AircraftLibrary.Camel(), 0);
            wing.ApplyDamage(HitZone.Wing, 1000f);
            Assert.Equal(DestroyCause.Crashed, wing.cause);

            // damageTakenScale halves the damage, so 10 points take 5 off the airframe. With
            // scaled set to false the full 10 apply, for a total loss of 15.
            var tough = new Aircraft(AircraftLibrary.Camel(), 0) { damageTakenScale = 0.5f };
            float full = tough.airframeHealth;
            tough.ApplyDamage(HitZone.Wing, 10f);
            Assert.Equal(full - 5f, tough.airframeHealth, 3);
            tough.ApplyDamage(HitZone.Wing, 10f, scaled: false);
            Assert.Equal(full - 15f, tough.airframeHealth, 3);

            var sick = new Aircraft(AircraftLibrary.Camel(), 0);
            // EngineTrouble(0.9) must leave the engine at a quarter of the spec's engine health.
            sick.EngineTrouble(0.9f);
            Assert.Equal(0.25f * sick.spec.engineHealth, sick.engineHealth, 3);

            // Over-revving in a dive wears an engine down to its floor, and never lifts one already under it.
            var worn = new Aircraft(AircraftLibrary.Camel(), 0) { fullModel = true };
            // The test starts at 2000 m at 1.3 times top speed, on full throttle, with the engine
            // already at 10% health. One 0.01 s step must report over-revving and must not raise
            // health above that 10%.
            worn.Reset(new Vec3(0f, 2000f, 0f), 0f, 1.3f * worn.spec.topSpeed);
            worn.throttle = worn.enginePower01 = 1f;
            worn.engineHealth = 0.1f * worn.spec.engineHealth;
            worn.Step(0.01f, new ControlInput { throttleAxis = 1f });
            Assert.True(worn.overRevving);
            Assert.True(worn.engineHealth <= 0.1f * worn.spec.engineHealth);
            Assert.True(worn.engineWorn >= 0f);
        }

        [Fact]
        public void ARoutePilotFliesItsRouteAgainAfterAReset()
        {
            var plane = new Aircraft(AircraftLibrary.Camel(), 0);
            plane.Reset(new Vec3(0f, 1000f, 0f), 0f, 50f);
            var passed = new System.Collections.Generic.List<int>();
            // Both waypoints sit on the plane itself, so each Think passes the next one and
            // reports its index through the passed callback: 0, then 1, after which the pilot has
            // arrived.
            var pilot = new RoutePilot { route = { plane.pos, plane.pos }, next = 0, passed = passed.Add };
            pilot.Think(plane, null, null, 0.01f);
            pilot.Think(plane, null, null, 0.01f);
            Assert.True(pilot.arrived);
            // Reset rewinds the route, so the third Think passes waypoint 0 again and the recorded
            // list ends 0, 1, 0.
            pilot.Reset();
            pilot.Think(plane, null, null, 0.01f);
            Assert.Equal(new[] { 0, 1, 0 }, passed);
        }

        [Fact]
        public void HotGunsJamAndAJamIsClearedAfterItsTime()
        {
            var plane = new Aircraft(AircraftLibrary.Camel(), 0);
            var rng = new SimRandom(4u);
            var fire = new ControlInput { fire = true };
            bool jammed = false;
            for (int i = 0; i < 20000 && !jammed; i++)
            {
                // Heat is forced to full and ammunition refilled before every attempt, so only the
                // heat-driven jam chance acts, for up to 20000 tries.
                plane.gunHeat = 1f;
                plane.ammo = 500;
                plane.StepGuns(0.01f, in fire, rng, (a, p, v, t) => { }, out jammed, out _);
            }
            Assert.True(jammed && plane.jammed);
            // A jammed gun returns 0 from StepGuns even with fire held for half a second.
            Assert.Equal(0, plane.StepGuns(0.5f, in fire, rng, (a, p, v, t) => { }, out _, out _));

            var clear = new ControlInput { clearJam = true };
            // The clearJam input starts clearTimer at the gun spec's clearSeconds.
            plane.StepGuns(0.01f, in clear, rng, (a, p, v, t) => { }, out _, out _);
            Assert.Equal(plane.spec.guns.clearSeconds, plane.clearTimer);
            bool cleared = false;
            for (float t = 0f; t < plane.spec.guns.clearSeconds + 0.05f && !cleared; t += 0.01f)
                plane.StepGuns(0.01f, default, rng, (a, p, v, s) => { }, out _, out cleared);
            Assert.True(cleared);
            Assert.False(plane.jammed);
            Assert.True(plane.gunHeat <= 0.5f);
        }

        /// <summary>A sortie under way, out of its field, with the machine stopped on the ground at a point.</summary>
        static DuelSim StoppedAt(MissionSpec spec, Vec3 at)
        {
            // No pilot is assigned, so nothing flies the machine after it is placed.
            var sim = Sortie(spec, null);
            // One step in the air first: a machine that never flew is not down anywhere.
            sim.player.Reset(at + Vec3.Up * 500f, 0f, 40f);
            sim.Step(DuelSim.FixedDt, default);
            // After that airborne step the machine is set down on the ground at the point, heading
            // 0.
            sim.player.PlaceOnGround(at, 0f);
            return sim;
        }

        [Fact]
        public void StoppingAtHomeRearmsOncePerStop()
        {
            var spec = ReconSpec();
            // The reconnaissance spec is turned into a bombing one with its target on the
            // objective, so the sortie has bombs to restore.
            spec.kind = MissionKind.Bombing;
            spec.target = new GroundTarget { pos = spec.objective };
            var sim = StoppedAt(spec, Vec3.Zero);
            sim.player.ammo = 10;
            sim.player.bombs = 0;
            sim.player.jammed = true;
            int rearmed = 0;
            // The machine stands on the home field's centre, short of ammunition and bombs and
            // jammed. Over 400 steps exactly one Rearmed event must fire. It must refill
            // ammunition to the spec, bombs to the mission's count, clear the jam, and leave the
            // phase at OnGround.
            for (int i = 0; i < 400; i++)
            {
                sim.Step(DuelSim.FixedDt, default);
                rearmed += sim.events.Count(e => e.type == SimEventType.Rearmed);
            }
            Assert.Equal(1, rearmed);
            Assert.Equal(sim.player.spec.ammo, sim.player.ammo);
            Assert.Equal(spec.bombs, sim.player.bombs);
            Assert.False(sim.player.jammed);
            Assert.Equal(SortiePhase.OnGround, sim.mission.phase);
        }

        /// <summary>
        /// The failure reason depends on where the machine is down. At (0, 200) a wrecked machine
        /// gives "wrecked". At (1500, 2000), on our side (z below 4400) with the objective undone,
        /// it gives "forced". At z 5000, past the line, it gives "captured" whether or not the
        /// objective is done.
        /// </summary>
        [Theory]
        [InlineData(0f, 200f, false, "wrecked")]
        [InlineData(1500f, 2000f, false, "forced")]
        [InlineData(0f, 5000f, false, "captured")]
        [InlineData(0f, 5000f, true, "captured")]
        public void MachineDownAwayFromHomeEndsTheSortieByWhereItIs(float x, float z, bool objectiveDone, string reason)
        {
            var sim = StoppedAt(ReconSpec(), new Vec3(x, 0f, z));
            sim.mission.objectiveComplete = objectiveDone;
            // Only the "wrecked" case wrecks the machine, with severity 0.5.
            if (reason == "wrecked") sim.player.Wreck(0.5f);
            Fly(sim, 5f);
            Assert.Equal(SortiePhase.Failed, sim.mission.phase);
            Assert.Equal(reason, sim.mission.failReason);
        }

        [Fact]
        public void MachineDownOnOurSideAfterTheObjectiveCompletesTheSortie()
        {
            // This is the "forced" point from the cases above, but with the objective done: the
            // sortie completes instead of failing, and is marked down elsewhere.
            var sim = StoppedAt(ReconSpec(), new Vec3(1500f, 0f, 2000f));
            sim.mission.objectiveComplete = true;
            Fly(sim, 5f);
            Assert.Equal(SortiePhase.Complete, sim.mission.phase);
            Assert.True(sim.mission.downElsewhere);
        }

        [Fact]
        public void EscortFailsWhenEveryBomberIsLost()
        {
            var spec = ReconSpec();
            // The escort runs two DH4 bombers along a route at 300 m from z 1500 to z 5000. The
            // player is reset just short of the first waypoint, so after one step the bombers are
            // up.
            spec.kind = MissionKind.Escort;
            spec.bomber = AircraftLibrary.DH4();
            spec.bombers = 2;
            spec.route.Add(new Vec3(0f, 300f, 1500f));
            spec.route.Add(new Vec3(0f, 300f, 5000f));
            var sim = Sortie(spec, null);
            sim.player.Reset(new Vec3(0f, 300f, 1400f), 0f, 40f);
            sim.Step(DuelSim.FixedDt, default);
            Assert.True(sim.mission.BombersUp);
            // Every friendly machine is shot down, and the next step must fail the sortie with the
            // reason "bombers".
            foreach (var bomber in sim.friends) bomber.Destroy(DestroyCause.ShotDown);
            sim.Step(DuelSim.FixedDt, default);
            Assert.Equal(SortiePhase.Failed, sim.mission.phase);
            Assert.Equal("bombers", sim.mission.failReason);
        }
    }
}
