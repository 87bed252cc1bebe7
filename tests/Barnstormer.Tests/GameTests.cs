/*
 * These tests check the game layer on a test engine that is reset before each test. The EngineTest
 * base gives each test class instance its own data folder and settings loaded from there. The
 * tests cover saving settings as JSON (clamping and falling back to defaults on a broken file),
 * key rebinding through the input system kept across a reload, the contents of the GameData
 * resource, the choice of which engine sound to hear, the aiming of a crew gun, and flying the
 * career missions with SortiePilot.
 */
using System.IO;
using System.Linq;
using Barnstormer.Flight;
using Barnstormer.Game;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

// The stand-in of Unity is one engine per process: tests that use it run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Barnstormer.Tests
{
    /// <summary>A fresh engine and an empty folder for the saved settings, per test.</summary>
    public abstract class EngineTest
    {
        /// <summary>
        /// A GUID in "N" form names a fresh folder for each instance, and xUnit creates a new
        /// instance for every test, so no test sees another's settings.json.
        /// </summary>
        protected readonly string dataPath = Path.Combine(Path.GetTempPath(), "barnstormer-tests", System.Guid.NewGuid().ToString("N"));

        protected EngineTest()
        {
            Engine.Reset();
            Engine.PersistentDataPath = dataPath;
            GameSettings.Persist = false;
            GameSettings.Load();   // The defaults, as at a first start.
            // With Persist back on, the second Load reads from the empty new folder, and later
            // Save calls in the test write settings.json into it.
            GameSettings.Persist = true;
            GameSettings.Load();
        }
    }

    /// <summary>The game folder's own parts: settings, controls, data and the career's missions.</summary>
    public class GameTests : EngineTest
    {
        [Fact]
        public void SettingsAreSavedAndReadBackAtTheNextStart()
        {
            GameSettings.Current.musicVolume = 0.25f;
            GameSettings.Current.flightMode = FlightMode.SideView;
            GameSettings.Current.graphics = GraphicsTier.Performance;
            GameSettings.Current.uiScale = 3f;
            GameSettings.Current.career.mapHoles.Add(new MapHole { sheet = "front", x = 10f, z = 20f });
            GameSettings.Save();
            string file = Path.Combine(dataPath, "settings.json");
            Assert.True(File.Exists(file));

            // The old object is kept so the test can check that Load builds a new settings object
            // instead of refilling the current one.
            GameSettings saved = GameSettings.Current;
            GameSettings.Load();
            Assert.NotSame(saved, GameSettings.Current);
            Assert.Equal(0.25f, GameSettings.Current.musicVolume);
            Assert.Equal(FlightMode.SideView, GameSettings.Current.flightMode);
            Assert.Equal(GraphicsTier.Performance, GameSettings.Current.graphics);
            Assert.Equal(20f, GameSettings.Current.career.mapHoles.Single().z);
            Assert.Equal(1.5f, GameSettings.Current.uiScale);   // Clamped on the way in.

            // A truncated JSON file must not half-apply. Load falls back wholly to defaults:
            // musicVolume as in a fresh GameSettings, and flightMode back to Full3D.
            File.WriteAllText(file, "{ \"musicVolume\": 0.1, ");
            GameSettings.Load();
            Assert.Equal(new GameSettings().musicVolume, GameSettings.Current.musicVolume);
            Assert.Equal(FlightMode.Full3D, GameSettings.Current.flightMode);
        }

        [Fact]
        public void ControlsFollowTheKeysAndAReboundKeyIsKeptAfterSaving()
        {
            var controls = new PlayerControls();
            Engine.Press("<Keyboard>/w");
            Engine.Frame(0.02f);
            // One frame after W is pressed, pitch reads -1.
            Assert.Equal(-1f, controls.Read().pitch);
            Engine.Release("<Keyboard>/w");

            // Rebound as the controls screen does it: the map off, listen, the next key pressed.
            controls.map.Disable();
            // This rebinds binding index 1 of the pitch action. Escape cancels, mouse movement is
            // ignored, and a match waits 0.1 s for another control. The completion handler
            // disposes the operation, turns the map back on and saves the overrides into the
            // settings.
            var op = controls.pitch.PerformInteractiveRebinding(1)
                .WithCancelingThrough("<Keyboard>/escape")
                .WithControlsExcluding("<Mouse>/delta")
                .OnMatchWaitForAnother(0.1f)
                .OnComplete(o => { o.Dispose(); controls.map.Enable(); controls.SaveOverrides(); })
                .Start();
            Engine.Press("<Keyboard>/i");
            for (int i = 0; i < 20; i++) Engine.Frame(0.02f);
            Engine.Release("<Keyboard>/i");
            Assert.Contains("<Keyboard>/i", GameSettings.Current.bindingOverrides);
            controls.Dispose();

            GameSettings.Load();
            var next = new PlayerControls();
            Engine.Frame(0.02f);
            Engine.Press("<Keyboard>/w");
            Engine.Frame(0.02f);
            Assert.Equal(0f, next.Read().pitch);
            Engine.Release("<Keyboard>/w");
            Engine.Press("<Keyboard>/i");
            Engine.Frame(0.02f);
            Assert.Equal(-1f, next.Read().pitch);

            next.ResetBindings();
            Engine.Frame(0.02f);
            Assert.Equal("", GameSettings.Current.bindingOverrides);
            Assert.Equal(0f, next.Read().pitch);
        }

        [Fact]
        public void GameDataHoldsSixDuelsAndEveryAcesMachine()
        {
            var data = Resources.Load<GameData>("GameData");
            Assert.NotNull(data);
            Assert.Equal(6, data.duels.Length);
            Assert.All(data.duels, d => { Assert.NotNull(d.ace); Assert.NotNull(d.aircraft); Assert.Equal(d.ace.profile.aircraftId, d.aircraft.spec.id); });
            Assert.Single(data.duels, d => d.Pair);
            // Assert.Equal on the two sequences checks the aces' order as well as their ids.
            Assert.Equal(AceLibrary.Ids, data.aces.Select(a => a.profile.id));
            Assert.All(data.aces, a => Assert.Contains(data.aircraft, c => c.spec.id == a.profile.aircraftId));
            Assert.Equal("camel", data.playerAircraft.spec.id);
            // Ace looks up by profile id and must return the same asset object, not a copy.
            Assert.Same(data.aces[0], data.Ace(data.aces[0].profile.id));
        }

        [Fact]
        public void TheEngineHeardIsKeptOnlyWhileItIsNearlyTheNearest()
        {
            // With 1 as the first argument, the choice stays 1 while the distances are 100 and
            // 120. It moves to 0 once index 1 is at 500.
            Assert.Equal(1, EngineEars.Choose(1, -1, new[] { 100f, 120f }, 2));
            Assert.Equal(0, EngineEars.Choose(1, -1, new[] { 100f, 500f }, 2));
        }

        [Fact]
        public void ACrewGunTrainsFromItsRestPose()
        {
            var crew = new GameObject("Gunner").AddComponent<CrewAnimator>();
            crew.gun = new GameObject("Gun").transform;
            crew.gun.SetParent(crew.transform, false);
            // The gun's rest pose is a 90 degree yaw inside its parent.
            Quaternion rest = Quaternion.Euler(0f, 90f, 0f);
            crew.gun.localRotation = rest;
            var plane = new Aircraft(AircraftLibrary.Camel(), 0);
            Vector3 watch = new Vector3(100f, 0f, 100f);   // 45 degrees to the right, level.
            // Two hundred steps of 0.05 s (10 s in all) give the gun time to swing.
            for (int i = 0; i < 200; i++) crew.Animate(plane, true, watch, Vector3.zero, 0.05f);
            // The target direction is the rest pose yawed a further 45 degrees, so the aim is
            // applied on top of the rest pose. The test accepts the gun within 1 degree of it.
            Vector3 want = rest * Quaternion.Euler(0f, 45f, 0f) * Vector3.forward;
            Assert.True(Vector3.Angle(want, crew.gun.localRotation * Vector3.forward) < 1f);
        }

        static DuelSim Fly(CareerMission mission, IPilot pilot)
        {
            Scenery scenery = Sceneries.ById(mission.scenery);
            // The mission's spec is built and given no twist. The sim is then created with seed 7
            // and fitted with the scenery's ground, clouds at the scenery's datum, the career's
            // weather for this mission and the scenery's starting altitude.
            MissionSpec spec = mission.build();
            Career.ApplyTwist(Twist.None, spec);
            var sim = MissionRun.Create(spec, AircraftLibrary.Camel(), 7u);
            sim.terrain = new FuncTerrain(scenery.height);
            sim.clouds = WeatherLibrary.Banks(mission.weather, scenery.datum);
            sim.weather = Career.WeatherFor(mission, scenery);
            sim.playerPilot = pilot;
            sim.Begin(scenery.duelAltitude, 1700f);
            return sim;
        }

        [Fact]
        public void EveryCareerMissionFliesAndOneIsCompletedBySortiePilot()
        {
            foreach (CareerMission mission in Career.Missions)
            {
                var sim = Fly(mission, new SortiePilot(3u));
                for (int i = 0; i < 6000; i++) sim.Step(DuelSim.FixedDt, default);
                // After 6000 steps the machine must either be in the air or have left the OnGround
                // phase. The mission title serves as the failure message.
                Assert.True(sim.player.Airborne || sim.mission.phase != SortiePhase.OnGround, mission.title);
            }

            var photographs = Fly(Career.Missions.First(m => m.kind == MissionKind.Reconnaissance), new SortiePilot(3u));
            // Only the first reconnaissance mission is flown to its end, for up to 90000 steps or
            // until an outcome, and it must complete.
            for (int i = 0; i < 90000 && photographs.outcome == DuelOutcome.None; i++) photographs.Step(DuelSim.FixedDt, default);
            Assert.Equal(SortiePhase.Complete, photographs.mission.phase);
        }
    }
}
