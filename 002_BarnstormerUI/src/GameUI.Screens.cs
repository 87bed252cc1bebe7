/*
 * Builds and fills the game's full-screen views in code: the title menu, the intro sting before a
 * duel, the mission briefing, the letter pages and the result screen. Each Build method creates
 * its elements once and keeps them in fields. The matching Fill or Refresh method later rewrites
 * their text, images and visibility from `_flow` and `GameSettings.Current`, so a Build must run
 * before its Fill. Buttons hand control back to `_flow` methods such as `TakeOff`, `Continue` and
 * `QuitToTitle`. `ApplyScale` sizes the panel from the saved UI scale, and the static
 * `ApplyDisplay` applies the saved resolution and window mode.
 */
using Barnstormer.Flight;
using Barnstormer.Game;
using UnityEngine;
using UnityEngine.UIElements;

namespace Barnstormer.UI
{
    /// <summary>
    /// The whole game's interface, built in code: title, briefing, intro
    /// sting, letters and result screens.
    /// </summary>
    public sealed partial class GameUI : MonoBehaviour
    {
        // ------------------------------------------------------------
        // Settings display: panel scale + display/fullscreen
        // ------------------------------------------------------------

        // Scales the panel against a 1920x1080 reference by the player's
        // UI scale.
        void ApplyScale()
        {
            // With no panel settings the scaling is skipped, but the save-failure notice below
            // still runs.
            if (panelSettings != null)
            {
                // The scale is clamped to 0.8–1.5 and divides the reference size, so a larger
                // scale gives a smaller reference and bigger UI. For example, 1.25 gives a
                // 1536x864 reference, 0.8 gives 2400x1350 and 1.5 gives 1280x720.
                float scale = Mathf.Clamp(GameSettings.Current.uiScale, 0.8f, 1.5f);
                panelSettings.scaleMode = PanelScaleMode.ScaleWithScreenSize;
                panelSettings.referenceResolution = new Vector2Int(
                    Mathf.RoundToInt(1920f / scale), Mathf.RoundToInt(1080f / scale));
                // A match of 1 scales by height alone: a 1080-pixel-tall screen against an 864
                // reference gives a factor of 1.25, whatever the screen width.
                panelSettings.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
                panelSettings.match = 1f;
            }
            // Save was refused: the settings still apply for this session,
            // so say so once.
            if (GameSettings.SaveFailed && !_saveFailureShown)
            {
                // The flag is set before the toast, so this `GameUI` instance raises the notice at
                // most once, however often `ApplyScale` runs.
                _saveFailureShown = true;
                Toast("Settings could not be saved. Your changes apply to this session only.", 7f);
            }
        }

        /// <summary>
        /// Static, so it can be called without a `GameUI` instance.
        /// </summary>
        public static void ApplyDisplay()
        {
            GameSettings s = GameSettings.Current;
            // Editor and unattended runs leave the window untouched.
            if (Application.isEditor || GameFlow.Unattended)
            {
                return;
            }
            // A stored width or height of zero or less falls back to the display's native size. A
            // saved 0x0 on a 2560x1440 monitor becomes 2560x1440.
            int width = s.resolutionWidth > 0 ? s.resolutionWidth : Display.main.systemWidth;
            int height = s.resolutionHeight > 0 ? s.resolutionHeight : Display.main.systemHeight;
            // Fullscreen here means the borderless `FullScreenWindow` mode, not exclusive
            // fullscreen.
            FullScreenMode mode = s.fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
            // `SetResolution` is called only when size or mode differs from the current screen, so
            // repeated calls do not trigger a needless mode change.
            if (Screen.width != width || Screen.height != height || Screen.fullScreenMode != mode)
            {
                Screen.SetResolution(width, height, mode);
            }
        }

        void BuildTitle()
        {
            _title = MakeScreen("bs-veil");

            _title.Add(Prerelease());
            _title.Add(Text("Tobias Wrenfield’s", "bs-byline", true));
            _title.Add(Text("VALIANT SKIES", "bs-title", true));
            _title.Add(Text("THE WESTERN FRONT 1917-1918", "bs-subtitle", true));

            // One button serves both cases: with a career in progress it asks before overwriting it,
            // otherwise it goes straight to choosing how to fly the new one.
            _titleCampaign = Btn("Campaign", () => OpenOverlay(_flow.CareerInProgress ? Overlay.NewCampaign : Overlay.CampaignMode), false);
            // The Continue button's visibility and its label with the mission number are set later
            // by `RefreshBest`, not here.
            _title.Add(_titleCampaign);
            _titleContinue = Btn("Continue", () => _flow.ContinueCareer(), false);
            _title.Add(_titleContinue);
            _title.Add(Btn("Free duel", () => OpenOverlay(Overlay.FreeDuel), false));

            _title.Add(Btn("Settings", () => OpenOverlay(Overlay.Settings), false));
            _title.Add(Btn("Controls", () => OpenOverlay(Overlay.Controls), false));
            _title.Add(Btn("Quit", () => _flow.QuitGame(), false));

            // These three lines start empty. `RefreshBest` fills them, and any left empty show no
            // text.
            _bestLine = Text("", "bs-small", false);
            _bestLine.style.marginTop = 26;
            _title.Add(_bestLine);
            _fateLine = Text("", "bs-small", false);
            _fateLine.style.color = new Color(0.91f, 0.45f, 0.35f);
            _title.Add(_fateLine);
            _oldBestLine = Text("", "bs-small", false);
            _title.Add(_oldBestLine);
        }

        /// <summary>
        /// Returns an empty string when no record exists, and pluralises the airframe count. One
        /// loss reads "1 airframe lost", three read "3 airframes lost".
        /// </summary>
        static string BestText(string label, BestResult b)
        {
            if (!b.exists) return "";
            return string.Format("{0}: {1} · {2} · {3} airframe{4} lost", label, b.decoration,
                FormatTime(b.totalTime), b.airframesLost, b.airframesLost == 1 ? "" : "s");
        }

        void RefreshBest()
        {
            BestResult c = GameSettings.Current.careerBest;
            // The career line leaves out the total time that `BestText` includes for the
            // six-sortie record.
            _bestLine.text = c.exists
                ? string.Format("Career: {0} · {1} airframe{2} lost", c.decoration, c.airframesLost, c.airframesLost == 1 ? "" : "s")
                : "";
            _oldBestLine.text = BestText("Best (six sorties)", GameSettings.Current.campaignBest);
            Show(_titleContinue, _flow.CareerInProgress);
            string fate = GameSettings.Current.career.fate;
            // The fate line appears only when no career is in progress and a fate is stored.
            // Otherwise it is emptied and hidden by the length check below.
            _fateLine.text = !_flow.CareerInProgress && !string.IsNullOrEmpty(fate)
                ? "Edward Ashcombe, No. 86 Squadron. " + fate + " The campaign is over."
                : "";
            Show(_fateLine, _fateLine.text.Length > 0);
            // The label is rewritten even while the button is hidden. `CareerNextMission` is shown
            // plus one, so a value of 0 reads "Continue (Mission 1)", or "Continue (Mission 1 ·
            // Ironman)" in ironman mode.
            _titleContinue.text = string.Format("Continue (Mission {0}{1})", _flow.CareerNextMission + 1,
                GameSettings.Current.career.ironman ? " · Ironman" : "");
        }

        // ------------------------------------------------------------
        // The campaign intro sting
        // ------------------------------------------------------------
        // A small framed portrait for the sting, beside the ace's name.
        static Image Portrait()
        {
            // `ScaleToFit` keeps the picture's aspect ratio inside the fixed 180x220 frame.
            var img = new Image { scaleMode = ScaleMode.ScaleToFit };
            img.style.width = 180;
            img.style.height = 220;
            img.style.marginBottom = 10;
            img.style.marginLeft = 8;
            img.style.marginRight = 8;
            // The chained assignments give all four sides the same 2-pixel width and the same
            // colour.
            img.style.borderTopWidth = img.style.borderBottomWidth =
                img.style.borderLeftWidth = img.style.borderRightWidth = 2;
            img.style.borderTopColor = img.style.borderBottomColor =
                img.style.borderLeftColor = img.style.borderRightColor = new Color(0.95f, 0.91f, 0.82f, 0.7f);
            return img;
        }

        void BuildIntro()
        {
            _intro = MakeScreen(null);
            // Ignoring picking on the screen, and on the portrait row below, keeps these
            // containers from catching pointer input while the sting shows.
            _intro.pickingMode = PickingMode.Ignore;
            // `FlexEnd` packs the sting toward the end of the main axis, and the padding keeps it
            // 120 units off that edge.
            _intro.style.justifyContent = Justify.FlexEnd;
            _intro.style.paddingBottom = 120;

            var pair = new VisualElement();
            pair.style.flexDirection = FlexDirection.Row;
            pair.pickingMode = PickingMode.Ignore;
            _introPortrait = Portrait();
            _introPortrait2 = Portrait();
            pair.Add(_introPortrait);
            pair.Add(_introPortrait2);
            _intro.Add(pair);
            // "SORTIE I" is only an initial label. `FillIntro` replaces it with the duel's title.
            _introKicker = Text("SORTIE I", "bs-kicker", true);
            _intro.Add(_introKicker);
            _introWhere = Text("", "bs-line", false);
            _intro.Add(_introWhere);
            _introName = Text("", "bs-name", true);
            _intro.Add(_introName);
            _introPlane = Text("", "bs-line", false);
            _intro.Add(_introPlane);
            _introTag = Text("", "bs-line", false);
            _intro.Add(_introTag);
        }

        void FillIntro()
        {
            DuelDefinition d = _flow.CurrentDuel;
            AceProfile ace = d.ace.profile;
            _introKicker.text = d.title;
            _introWhere.text = Where(d);
            // A paired duel joins both aces' ranks, names, aircraft and victory counts. The
            // tagline always comes from the first ace.
            if (d.Pair)
            {
                AceProfile ace2 = d.ace2.profile;
                _introName.text = ace.rank + " " + ace.name + " and " + ace2.rank + " " + ace2.name;
                _introPlane.text = string.Format("{0} and {1} · {2} and {3} victories",
                    d.aircraft.spec.displayName, d.aircraft2.spec.displayName, ace.victories, ace2.victories);
            }
            else
            {
                _introName.text = ace.rank + " " + ace.name;
                _introPlane.text = string.Format("{0} · {1} victories", d.aircraft.spec.displayName, ace.victories);
            }
            _introTag.text = ace.tagline;
            // Each portrait is hidden when it has no texture. In a single duel the second image is
            // also cleared, so a previous pair's picture cannot remain.
            _introPortrait.image = d.ace.portrait;
            Show(_introPortrait, d.ace.portrait != null);
            _introPortrait2.image = d.Pair ? d.ace2.portrait : null;
            Show(_introPortrait2, d.Pair && d.ace2.portrait != null);
        }

        // ------------------------------------------------------------
        // Mission briefing: read, then take off
        // ------------------------------------------------------------
        void BuildBriefing()
        {
            _briefing = MakeScreen(null);
            // The briefing panel sits against the left side, 70 units in, rather than centred.
            _briefing.style.alignItems = Align.FlexStart;
            _briefing.style.paddingLeft = 70;

            var panel = new VisualElement();
            panel.AddToClassList("bs-panel");
            panel.style.width = 800;
            panel.style.alignItems = Align.FlexStart;
            _briefing.Add(panel);

            // These start as placeholders and are rewritten by `FillBriefing` from the current
            // mission.
            _briefKicker = Text("MISSION 1", "bs-kicker", true);
            panel.Add(_briefKicker);
            _briefTitle = Text("", "bs-name", true);
            _briefTitle.style.unityTextAlign = TextAnchor.MiddleLeft;
            panel.Add(_briefTitle);
            _briefWhere = Text("", "bs-small", false);
            _briefWhere.style.unityTextAlign = TextAnchor.MiddleLeft;
            _briefWhere.style.marginBottom = 14;
            panel.Add(_briefWhere);
            _briefText = Text("", "bs-line", false);
            _briefText.style.unityTextAlign = TextAnchor.UpperLeft;
            _briefText.style.fontSize = 24;
            panel.Add(_briefText);
            _briefObjective = Text("", "bs-line", false);
            _briefObjective.style.unityTextAlign = TextAnchor.UpperLeft;
            _briefObjective.style.marginTop = 16;
            _briefObjective.style.color = new Color(1f, 0.77f, 0.47f);
            panel.Add(_briefObjective);
            Label land = Text("The sortie ends when she is down safely on this field.", "bs-small", false);
            land.style.unityTextAlign = TextAnchor.MiddleLeft;
            land.style.marginBottom = 16;
            panel.Add(land);

            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            panel.Add(row);
            _briefGo = Btn("Take off", () => _flow.TakeOff(), true);
            row.Add(_briefGo);
            row.Add(Btn("Back", () => _flow.QuitToTitle(), true));
        }

        void FillBriefing()
        {
            var m = _flow.Mission;
            _briefKicker.text = string.Format("MISSION {0}", m.number);
            _briefTitle.text = m.title;
            // The location line joins the mission kind, the scenery's card name looked up by
            // `Sceneries.ById`, and the weather, separated by middle dots.
            _briefWhere.text = m.KindName + " · " + Sceneries.ById(m.scenery).cardName + " · " + m.weatherName;
            _briefText.text = m.briefing;
            _briefObjective.text = "Objective: " + m.objective;


            // The narration key zero-pads the mission number to two digits, so mission 3 reads
            // "briefing_03". The null-conditional call skips narration when no `AudioDirector`
            // exists.
            AudioDirector.Instance?.ReadNarration($"briefing_{m.number:00}");
            
        }

        // Written-looking paper styling.
        Label Written(string cls, TextAnchor align, float size)
        {
            // The shared label is restyled as ink on paper. Outline and shadow are cleared, and
            // wrapping is turned on so long letter text breaks across lines.
            Label l = Text("", cls, false);
            l.style.color = Ink;
            l.style.unityTextAlign = align;
            l.style.fontSize = size;
            l.style.unityTextOutlineWidth = 0f;
            l.style.textShadow = new StyleTextShadow(new TextShadow { color = Color.clear });
            l.style.whiteSpace = WhiteSpace.Normal;
            return l;
        }

        static Image Print(float width, float height)
        {
            // A fixed-size image that keeps its aspect ratio, with 6 units of margin on each side.
            return new Image
            {
                scaleMode = ScaleMode.ScaleToFit,
                style = { width = width, height = height, marginLeft = 6, marginRight = 6 }
            };
        }

        // ------------------------------------------------------------
        // Letter from home
        // ------------------------------------------------------------
        static UnityEngine.Texture2D LetterPicture(string name)
        {
            // Loads from a `Letters` folder under Resources. `Resources.Load` returns null when no
            // asset exists, which leaves the image blank.
            return UnityEngine.Resources.Load<UnityEngine.Texture2D>("Letters/" + name);
        }

        void BuildLetter()
        {
            _letter = MakeScreen("bs-dim");

            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            _letter.Add(row);

            // The photograph.
            var stage = new VisualElement();
            stage.style.alignItems = Align.Center;
            stage.style.marginRight = 34;
            row.Add(stage);
            // The single photograph and the two-portrait row share this column. `FillLetter` shows
            // exactly one of them.
            _letterPicture = Print(448, 560);
            stage.Add(_letterPicture);

            _letterPortraits = new VisualElement();
            _letterPortraits.style.flexDirection = FlexDirection.Row;
            _letterNed = Print(300, 375);
            _letterMeg = Print(300, 375);
            _letterPortraits.Add(_letterNed);
            _letterPortraits.Add(_letterMeg);
            stage.Add(_letterPortraits);

            _letterCaption = Text("", "bs-small", false);
            _letterCaption.style.marginTop = 8;
            stage.Add(_letterCaption);

            // Paper.
            var paper = new VisualElement();
            paper.style.width = 820;
            paper.style.paddingLeft = 46;
            paper.style.paddingRight = 46;
            paper.style.paddingTop = 34;
            paper.style.paddingBottom = 34;
            paper.style.backgroundColor = new Color(0.91f, 0.86f, 0.74f, 0.97f);
            paper.style.borderTopWidth = paper.style.borderBottomWidth =
                paper.style.borderLeftWidth = paper.style.borderRightWidth = 1;
            paper.style.borderTopColor = paper.style.borderBottomColor =
                paper.style.borderLeftColor = paper.style.borderRightColor = new Color(0.45f, 0.36f, 0.25f, 0.8f);
            row.Add(paper);

            _letterDate = Written("bs-small", TextAnchor.UpperRight, 20);
            _letterDate.style.marginBottom = 12;
            paper.Add(_letterDate);
            _letterGreeting = Written("bs-line", TextAnchor.UpperLeft, 23);
            _letterGreeting.style.marginBottom = 8;
            paper.Add(_letterGreeting);
            _letterBody = Written("bs-line", TextAnchor.UpperLeft, 21);
            paper.Add(_letterBody);
            _letterClosing = Written("bs-line", TextAnchor.UpperRight, 23);
            _letterClosing.style.marginTop = 12;
            paper.Add(_letterClosing);

            var buttons = new VisualElement();
            buttons.style.flexDirection = FlexDirection.Row;
            buttons.style.marginTop = 22;
            _letter.Add(buttons);
            // The Next button's text and its "bs-prompt" class are reset by `FillLetter` for each
            // page.
            _letterNext = Btn("Next mission", () => _flow.Continue(), true);
            buttons.Add(_letterNext);
            _letterQuit = Btn("Quit to title", () => _flow.QuitToTitle(), true);
            buttons.Add(_letterQuit);
        }

        void FillLetter()
        {
            // An index of -1 selects the opening dossier page. Any other value shows the letter
            // supplied by `_flow.Letter`.
            int n = _flow.LetterIndex;

            // The dossier page swaps the photo for the two portraits, uses fixed text, relabels
            // Next as "Start..." with the prompt style, hides the quit button and plays the
            // dossier narration.
            if (n == -1)
            {
                Show(_letterPicture, false);
                Show(_letterPortraits, true);
                _letterNed.image = LetterPicture("ned");
                _letterMeg.image = LetterPicture("meg");
                _letterCaption.text = "Edward Ashcombe and Margaret Linton, 1917";
                _letterDate.text = "No. 86 Squadron, Royal Flying Corps";
                _letterGreeting.text = "Second Lieutenant Edward “Ned” Ashcombe";
                _letterBody.text =

                    "July 1916. A young soldier of the Dorsets lies in the chalk of the Somme with a bullet through his leg. High above the wire an aeroplane turns in the evening sun, small and clean and free. He watches it until the stretcher-bearers come.\n\n"+
                    
                    "The leg ends his war in the trenches. It does not end his war.\n\n"+
                    
                    "September 1917. A tender sets him down beside a row of canvas hangars in France. Ned Ashcombe, twenty-two, a country doctor’s son from Wimborne in Dorset: a limp, new wings on his tunic and thirty-one hours solo. The mess gives a new pilot three weeks.\n\n"+
                    
                    "In Bournemouth a nurse called Meg Linton wears his ring and waits for the post. He has promised her two things: to write after every flight, and to come home.\n\n"+
                    
                    "This is his story.";
                _letterClosing.text = "";
                _letterNext.text = "Start...";
                _letterNext.EnableInClassList("bs-prompt", true);
                Show(_letterQuit, false);

                AudioDirector.Instance?.ReadNarration("dossier");
            }
            else
            {
                // The same elements were changed by the dossier branch, so the prompt class, quit
                // button and picture visibility must be restored here for every ordinary letter.
                _letterNext.EnableInClassList("bs-prompt", false);
                Show(_letterQuit, true);
                var c = _flow.Letter;
                Show(_letterPicture, true);
                Show(_letterPortraits, false);
                _letterPicture.image = LetterPicture(c.picture);
                _letterCaption.text = "";
                _letterDate.text = c.dateline;
                _letterGreeting.text = c.greeting;
                // The loss version is used only when bombers were lost and the letter provides
                // one. With 2 bombers lost but an empty `bodyIfLoss`, the normal body is shown.
                bool heavy = _flow.LastBombersLost > 0 && !string.IsNullOrEmpty(c.bodyIfLoss);
                _letterBody.text = heavy ? c.bodyIfLoss : c.body;

                // The narration receives the same index and `heavy` flag, so the voice matches
                // whichever body was chosen.
                AudioDirector.Instance?.ReadLetter(n, heavy);

                _letterClosing.text = c.closing;
                // Letter 0 leads to the aerodrome and letter 14 closes the book. Any other letter
                // reads "One more letter" after the last mission and "Next mission" otherwise.
                _letterNext.text = n switch
                {
                    0 => "To the aerodrome",
                    14 => "Close the book",
                    _ => _flow.LastMission ? "One more letter" : "Next mission",
                };
            }
        }

        // ------------------------------------------------------------
        // Result
        // ------------------------------------------------------------

        /// <summary>The result screen's extra line, or empty before it is built.</summary>
        public string ResultExtra => _resExtra == null ? "" : _resExtra.text;

        void BuildResult()
        {
            // The result screen uses the same "bs-dim" class as the letter screen.
            _result = MakeScreen("bs-dim");

            _resHeading = Text("", "bs-heading", true);
            _result.Add(_resHeading);
            // The medal image, empty and hidden until shown.
            _resMedal = new Image { scaleMode = ScaleMode.ScaleToFit };
            // The medal is square, 200 on each side.
            _resMedal.style.width = 200f;
            _resMedal.style.height = 200f;
            _resMedal.style.display = DisplayStyle.None;
            _result.Add(_resMedal);
            _resLine = Text("", "bs-line", false);
            _result.Add(_resLine);
            _resStats = Text("", "bs-line", false);
            _resStats.style.marginTop = 14;
            _result.Add(_resStats);
            _resExtra = Text("", "bs-small", false);
            // The bottom margin on the extra line spaces the text block from the two buttons that
            // follow.
            _resExtra.style.marginBottom = 22;
            _result.Add(_resExtra);

            // These labels are the defaults set at build time. The buttons are kept in fields so
            // they stay reachable after the screen is built.
            _resPrimary = Btn("Next sortie", () => _flow.Continue(), false);
            _result.Add(_resPrimary);
            _resSecondary = Btn("Quit to title", () => _flow.QuitToTitle(), false);
            _result.Add(_resSecondary);
        }
    }
}
