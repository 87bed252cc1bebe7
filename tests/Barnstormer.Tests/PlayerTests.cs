/*
 * These tests drive the whole game as a player would. The main scene is built, and Program
 * advances time, holds keys, clicks on-screen buttons by label and reads the lines on screen. The
 * EngineTest base constructor runs first, so each test gets a fresh engine and settings folder.
 * This class's constructor then carries the game up to the title. From there the tests walk the
 * title screen, free duels (including a pair), the side view, the start of the campaign and a
 * settings row.
 */
using System.IO;
using System.Linq;
using Barnstormer.Flight;
using Barnstormer.Game;
using Barnstormer.Player;
using Xunit;

namespace Barnstormer.Tests
{
    /// <summary>The game from its start, through the scene the player builds and the buttons on the screen.</summary>
    public class PlayerTests : EngineTest
    {
        public PlayerTests()
        {
            // The game runs for 0.5 s, space is held briefly, then it runs 1 s more, so every test
            // begins on the title.
            Scenes.BuildMain();
            Program.Run(0.5f);
            Program.Hold("space", 0.1f);   // Past the picture, if it is up.
            Program.Run(1f);
        }

        /// <summary>
        /// This is a short name for the GameFlow singleton that the tests read state from.
        /// </summary>
        static GameFlow Flow => GameFlow.Instance;

        [Fact]
        public void TheGameReachesTheTitleWithItsButtons()
        {
            Assert.Equal(FlowState.Title, Flow.State);
            var lines = Program.ScreenLines();
            foreach (string button in new[] { "[Campaign]", "[Free duel]", "[Settings]", "[Controls]", "[Quit]" })
                Assert.Contains(button, lines);
            // The autopiloted patrol behind it flies on.
            Vec3 at = Flow.Sim.player.pos;
            Program.Run(1f);
            // The patrol behind the title must move more than 10 m in one second of running.
            Assert.True((Flow.Sim.player.pos - at).Length > 10f);
        }

        [Fact]
        public void FreeDuelFliesTheChosenAceToTheResult()
        {
            // Click returns true only when it found and pressed a button with that label, so each
            // step of the menu path is checked.
            Assert.True(Program.Click("Free duel"));
            Assert.True(Program.Click("Leutnant Emil Brandt"));   // The next ace.
            UnityEngine.Random.InitState(1);   // The duel draws its seed from here.
            Assert.True(Program.Click("Fly"));
            Assert.Equal(FlowState.DuelIntro, Flow.State);
            // The enemy must be flown by an AcePilot whose profile is the second ace in GameData.
            // Any other pilot yields null and fails the check.
            Assert.Equal(Flow.data.aces[1].profile.id, Flow.Sim.enemy.pilot is AcePilot ace ? ace.profile.id : null);
            // The test hands the player's seat to the autopilot, then runs up to 40 slices of 10 s
            // each until the result screen is up.
            Flow.Sim.playerPilot = new AcePilot(AceLibrary.Autopilot(), 5u);
            for (int i = 0; i < 40 && Flow.State != FlowState.DuelResult; i++) Program.Run(10f);
            Assert.Equal(FlowState.DuelResult, Flow.State);
            Assert.Contains(Flow.LastOutcome, new[] { DuelOutcome.PlayerWon, DuelOutcome.PlayerLost });
            Assert.True(Flow.Sim.all.Sum(a => a.roundsHit) > 0);
        }

        [Fact]
        public void ThePresentationFollowsADuelAgainstAPair()
        {
            GameSettings.Current.difficulty = 0;   // Cadet: the cues are shown.
            Assert.True(Program.Click("Free duel"));
            Assert.True(Program.Click("None"));                  // A second opponent,
            Assert.True(Program.Click("Leutnant Emil Brandt"));  // and another first one.
            Assert.True(Program.Click("Fly"));
            Program.Run(8f);
            Assert.NotNull(Flow.Sim.enemy2);
            // After 8 s with two enemies, the enemy pointer must be visible, trace 4 must have
            // some drawn length, and trace 4 must differ from trace 3.
            Assert.True(UnityEngine.Object.FindAnyObjectByType<EnemyPointer>().Visible);
            var traces = UnityEngine.Object.FindAnyObjectByType<FlightTraces>();
            Assert.True(traces.DrawnLength(4) > 0f);
            Assert.NotEqual(traces.DrawnLength(3), traces.DrawnLength(4));   // The second enemy's own trail.
        }

        [Fact]
        public void FreeDuelInTheSideViewIsFlownOnThePlane()
        {
            GameSettings.Current.flightMode = FlightMode.SideView;
            Assert.True(Program.Click("Free duel"));
            Assert.True(Program.Click("Fly"));
            Assert.True(Flow.Sim.planar);
        }

        [Fact]
        public void CampaignStandardOpensWithTheFirstLetterAndThenTheBriefing()
        {
            // Campaign then Standard opens a letter. After Start the flow is still on a letter,
            // now showing its text. The aerodrome button then leads to the briefing for the first
            // mission and marks the career as in progress.
            Assert.True(Program.Click("Campaign"));
            Assert.True(Program.Click("Standard"));
            Program.Run(1f);
            Assert.Equal(FlowState.Letter, Flow.State);
            Assert.True(Program.Click("Start"));
            Program.Run(1f);
            Assert.Equal(FlowState.Letter, Flow.State);
            Assert.Contains("My dearest Meg,", Program.ScreenLines());
            Assert.True(Program.Click("To the aerodrome"));
            Program.Run(2f);
            Assert.Equal(FlowState.Briefing, Flow.State);
            Assert.Contains("First Patrol", Program.ScreenLines());
            Assert.True(GameSettings.Current.career.inProgress);
        }

        [Fact]
        public void ASettingsRowChangesTheSettingsAndIsSaved()
        {
            Assert.True(Program.Click("Settings"));
            // Clicking the Pilot row moves difficulty to 2, shown as [Ace]. The change is already
            // in settings.json before leaving the screen, and Back returns to the title.
            Assert.True(Program.Click("Pilot"));
            Assert.Equal(2, GameSettings.Current.difficulty);
            Assert.Contains("[Ace]", Program.ScreenLines());
            Assert.Contains("\"difficulty\": 2", File.ReadAllText(Path.Combine(dataPath, "settings.json")));
            Assert.True(Program.Click("Back"));
            Assert.Contains("[Campaign]", Program.ScreenLines());
        }
    }
}
