using System;
using System.Collections.Generic;
using Barnstormer.Flight;
using Barnstormer.Game;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Barnstormer.UI
{
    /// <summary>
    ///     Every piece of the screen except the picture itself, built in code: the
    ///     painted dials and instruments, the score panel, the overlay pages, the
    ///     menus and alerts.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed partial class GameUI : MonoBehaviour
    {
        public StyleSheet styleSheet;
        public Font titleFont;
        public Font bodyFont;
        public DuelCameraRig rig;
        public PanelSettings panelSettings;
        public Texture2D decorationDfc;
        public Texture2D decorationMc;
        public Texture2D decorationMid;

        /// <summary>The first thing the player is shown (see BuildHero).</summary>
        public const float HeroSeconds = 6f;
        public const float HeroFadeSeconds = 1.2f;

        /// <summary>No key is heard until the picture has been up a moment.</summary>
        public const float HeroDeafSeconds = 0.4f;

        /// <summary>Forces the picture, as <c>-hero</c> on the command line does.</summary>
        public static bool ForceHero;

        UIDocument _doc;
        GameFlow _flow;

        VisualElement _root;
        VisualElement _hero;
        Label _heroHint;
        Texture2D _heroPicture;
        float _heroClock;

        VisualElement _title;
        VisualElement _pause;
        VisualElement _intro;
        VisualElement _result;
        VisualElement _loading;
        VisualElement _overlayHost;
        VisualElement _briefing;
        VisualElement _letter;
        Label _toast;
        Label _bestLine;
        Label _oldBestLine;
        Label _fateLine;
        float _toastTimer;
        Button _titleCampaign;
        Button _titleContinue;
        Button _pauseFirst;
        Button _pauseRestart;
        bool _saveFailureShown;
        public const string PrereleaseWords = "Pre-release Alpha";

        VisualElement _hud;
        VisualElement _mist;
        VisualElement _heatFill;
        VisualElement _engineFill;
        VisualElement _airframeFill;
        VisualElement _warnings;
        VisualElement _pip;
        VisualElement _pipNear;
        VisualElement _pipFar;
        VisualElement _lead;
        Label _rounds;
        Label _timer;
        Label _duelTitle;
        Label _introKicker;
        Label _introWhere;
        Label _introName;
        Label _introPlane;
        Label _introTag;
        UnityEngine.UIElements.Image _introPortrait;
        UnityEngine.UIElements.Image _introPortrait2;
        Label _briefKicker;
        Label _briefTitle;
        Label _briefWhere;
        Label _briefText;
        Label _briefObjective;
        Button _briefGo;

        Label _letterDate;
        Label _letterGreeting;
        Label _letterBody;
        Label _letterClosing;
        Label _letterCaption;
        UnityEngine.UIElements.Image _letterPicture;
        UnityEngine.UIElements.Image _letterNed;
        UnityEngine.UIElements.Image _letterMeg;
        VisualElement _letterPortraits;
        Button _letterNext;
        Button _letterQuit;

        Label _resHeading;
        Label _resLine;
        Label _resStats;
        Label _resExtra;
        UnityEngine.UIElements.Image _resMedal;

        Button _resPrimary;
        Button _resSecondary;
        SpeedDial _speedDial;
        HeightDial _heightDial;
        CompassDial _compass;
        RevCounter _revCounter;

        public const float PanelBottom = 25f;
        public const float PanelGap = 2f;
        public const float PanelTop = 222f;
        public const float ScannerLift = 200f;

        VisualElement _panel;
        const int EnemyMarkers = 7;
        const int FriendMarkers = 3;
        Label _guideMarker;
        Label _guideInfo;
        Label _notice;
        float _noticeTimer;
        float _mistAlpha;
        Scanner _scanner;
        VisualElement _lookBox;
        VisualElement _lookFill;
        VisualElement _cockpit;
        VisualElement _cockpitFrame;
        VisualElement _cockpitPicture;
        VisualElement _cockpitGlass;
        VisualElement _cockpitBezel;
        RenderTexture _cockpitShown;

        /// <summary>
        /// Only the edges that are given are set; a null edge is left to the stylesheet. The block
        /// ignores the pointer so clicks fall through to the flight view. It is added to _hud,
        /// which must already exist.
        /// </summary>
        VisualElement Block(float? left, float? top, float? right, float? bottom)
        {
            VisualElement b = new VisualElement();
            b.AddToClassList("hud-block");
            b.pickingMode = PickingMode.Ignore;
            if (left.HasValue)
            {
                b.style.left = left.Value;
            }

            if (top.HasValue)
            {
                b.style.top = top.Value;
            }

            if (right.HasValue)
            {
                b.style.right = right.Value;
            }

            if (bottom.HasValue)
            {
                b.style.bottom = bottom.Value;
            }

            _hud.Add(b);
            return b;
        }

        /// <summary>
        /// The caller sizes the fill through the out parameter; the returned bar is only the track.
        /// </summary>
        VisualElement Bar(VisualElement parent, out VisualElement fill)
        {
            VisualElement bar = new VisualElement();
            bar.AddToClassList("hud-bar");
            fill = new VisualElement();
            fill.AddToClassList("hud-bar-fill");
            bar.Add(fill);
            parent.Add(bar);
            return bar;
        }

        /// <summary>
        /// This adds a caption label and then a value-and-unit row under it. The value starts as
        /// "0" and the unit as empty until the first update.
        /// </summary>
        Label Value(VisualElement parent, string label, out Label unit)
        {
            parent.Add(Text(label, "hud-label"));
            VisualElement row = new VisualElement();
            row.AddToClassList("hud-line");
            Label v = Text("0", "hud-value");
            unit = Text("", "hud-unit");
            row.Add(v);
            row.Add(unit);
            parent.Add(row);
            return v;
        }

        public SpeedDial SpeedGauge => _speedDial;
        public HeightDial HeightGauge => _heightDial;
        public CompassDial CompassGauge => _compass;
        public RevCounter RevGauge => _revCounter;

        /// <summary>
        /// Only labels with the hud-label class are listed, which are the captions made by Value,
        /// in tree order.
        /// </summary>
        public List<string> HudLabels =>
            _hud.Query<Label>(null, "hud-label").ToList().ConvertAll(l => l.text);

        public string HudTitle => _duelTitle == null ? "" : _duelTitle.text;
        public Rect ScannerBounds => _scanner.worldBound;

        /// <summary>How far the instruments are out. Zero when shut.</summary>
        public float InstrumentsOut => Mathf.Max(0f, _instrumentsOut);

        /// <summary>The timer line's text, or null before it is built.</summary>
        public string ObjectiveLine => _timer == null ? null : _timer.text;

        /// <summary>The notice line's text while it is shown, otherwise null.</summary>
        public string NoticeText => _notice == null || _notice.style.display != DisplayStyle.Flex ? null : _notice.text;

        /// <summary>What the guide is drawn with at the top of the screen, or null while the player is free.</summary>
        public string GuideText =>
            _guideMarker == null || _guideMarker.resolvedStyle.display != DisplayStyle.Flex ? null : _guideMarker.text;

        /// <summary>How many boxed control prompts are drawn on the instrument blocks.</summary>
        public int ControlPrompts => _hud.Query<Label>(null, "hud-hint").ToList().Count;

        /// <summary>
        /// This reads resolvedStyle, so it reflects the laid-out state and can lag a frame behind a
        /// display change. An index outside the marker array throws.
        /// </summary>
        public bool MarkerShown(int i) =>
            _markers[i] != null && _markers[i].resolvedStyle.display == DisplayStyle.Flex;

        /// <summary>
        /// Index 0 asks about the first enemy; any other index asks about the second.
        /// </summary>
        public bool ScannerShows(int i) => _scanner != null && (i == 0 ? _scanner.ShowsEnemy : _scanner.ShowsSecondEnemy);

        /// <summary>
        /// An unknown key gives false rather than throwing.
        /// </summary>
        public bool WarningShown(string key) =>
            _warningLabels.TryGetValue(key, out Label l) && l.style.display == DisplayStyle.Flex;

        /// <summary>How big each scanner's window art is, from the masks (see CockpitShape).</summary>
        public static Vector2 CockpitSizeOf(WindowShape shape)
        {
            switch (shape)
            {
                case WindowShape.HalfCircle:
                    return new Vector2(400f, 200f); // mask art 800x400

                case WindowShape.Circle:
                    return new Vector2(300f, 300f);

                default:
                    return new Vector2(320f, 180f); // mask art 640x360
            }
        }

        /// <summary>That scanner's base line. The round one sits a little lower.</summary>
        public static float CockpitBottomOf(WindowShape shape) =>
            shape == WindowShape.Circle ? PanelBottom : 30f;

        /// <summary>Whether the round scanner's glass actually drew (tests only).</summary>
        public bool CockpitHasBrassRing =>
            _cockpitBezel != null && _cockpitBezel.style.display == DisplayStyle.Flex
            && _cockpitBezel.style.backgroundImage.value.texture != null
            && _cockpitGlass.style.display == DisplayStyle.Flex
            && _cockpitGlass.style.backgroundImage.value.texture != null;

        public WindowShape CockpitShape { get; private set; }

        public float CockpitWidth => _cockpitSize.x;

        public float CockpitHeight => _cockpitSize.y;

        /// <summary>The gap the panel is moved by, in pixels — measured from the screen's bottom edge.</summary>
        public float PanelDrop => Mathf.Max(175f, _cockpitBottom + CockpitHeight) + 6f;
        public float CockpitCorner => _cockpitFrame.resolvedStyle.borderTopLeftRadius;

        public bool CockpitWindowShown => _cockpit != null && _cockpit.style.display == DisplayStyle.Flex;

        public Rect CockpitWindowBounds => _cockpit.worldBound;

        public Rect ScreenBounds => _root.worldBound;

        // How much of the round scanner's box the glass fills.
        public const float RoundViewShare = 0.895f;

        private const float RoundHoleShare = 0.87333333f;
        VisualElement _windowsPlace;

        /// <summary>Airframe/pilot fraction under which the alarm's lamp starts to burn.</summary>
        public const float AirframeCritical = 0.30f;

        public const float AlarmBreakingRate = 2.4f;

        public const float AlarmShotUpRate = 1.1f;

        VisualElement _alarm;
        Texture2D _alarmPicture;
        float _alarmLevel;
        float _alarmPhase;

        // The map page: a painted sheet over the sky, the two aircraft drawn on it.
        public const float MapSide = 1000f;
        public const float MapFadeSeconds = 0.15f;

        VisualElement _mapDim;
        VisualElement _mapSheet;
        VisualElement _mapMarks;
        Texture2D _mapPicture;
        string _mapLoaded;
        float _mapShown;
        MissionRun _mapWordsFor;

        /// <summary>How many hits stay on the map.</summary>
        public const int HolesKept = 150;

        public const float FixRing = 7.5f;

        Label _fixTime;

        bool _mapHeld;
        bool _pinIn;
        string _pinSheet;
        Vector2 _pinAt;
        Rect _fixRect;
        bool _writeTimes;

        Overlay _overlay;
        InputActionRebindingExtensions.RebindingOperation _rebind;
        ScrollView _overlayScroll;

        int _fdScenery;
        int _fdWeather;
        int _fdAce;
        int _fdSecond;
        ControlsTab? _controlsTab;
        bool _focusTab;

        public bool HeroShown => _hero != null;

        /// <summary>Whether the picture is up and waiting, rather than fading away.</summary>
        public bool HeroHolding => _hero != null && _heroFade < 0f;

        /// <summary>The picture's opacity this frame: opaque for the hold, down to nothing over the fade.</summary>
        public float HeroOpacity => _hero == null
            ? 0f
            : _heroFade < 0f
                ? 1f
                : 1f - Mathf.SmoothStep(0f, 1f, _heroFade / HeroFadeSeconds);

        /// <summary>Whether the title screen is up, whether or not the picture is still in front of it.</summary>
        public bool TitleShown => _title != null && _title.style.display == DisplayStyle.Flex;

        /// <summary>
        /// The picture is shown if it is forced in code or by -hero, or when settings persist and
        /// the game is not running unattended.
        /// </summary>
        static bool HeroWanted() => ForceHero
                                    || Array.IndexOf(Environment.GetCommandLineArgs(), "-hero") >= 0
                                    || GameSettings.Persist && !GameFlow.Unattended;

        void BuildHero()
        {
            if (!HeroWanted())
            {
                return;
            }

            // If the art cannot be loaded, _hero stays null, so HeroShown is false and the title
            // goes ahead without the picture.
            _heroPicture = Resources.Load<Texture2D>("Hero/Hero");
            if (_heroPicture == null)
            {
                return; // no art built here: skip it rather than draw nothing on top
            }

            _hero = new VisualElement();
            _hero.AddToClassList("bs-layer");
            _hero.AddToClassList("bs-hero");
            // Position picking makes the full-screen layer catch pointer input while it is up.
            _hero.pickingMode = PickingMode.Position;
            _hero.style.backgroundImage = new StyleBackground(_heroPicture);
            _hero.style.backgroundSize = new StyleBackgroundSize(new
                BackgroundSize(BackgroundSizeType.Cover));
            _hero.style.backgroundPositionX =
                new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Center));
            _hero.style.backgroundPositionY =
                new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Center));

            VisualElement words = new VisualElement();
            words.pickingMode = PickingMode.Ignore;
            words.AddToClassList("bs-hero-words");
            words.Add(Text("Jonas Halvard’s", "bs-hero-byline", titleFace: true));
            words.Add(Text("VALIANT SKIES", "bs-hero-title", titleFace: true));
            words.Add(Text("THE WESTERN FRONT 1917-1918", "bs-hero-subtitle", titleFace: true));
            _hero.Add(words);

            _heroHint = Text("PRESS ANY KEY", "bs-hero-hint");
            _hero.Add(_heroHint);
            _hero.Add(Prerelease());
            _root.Add(_hero);

            // Both clocks are reset here, so the picture starts in its holding phase with the deaf
            // time counted from now.
            _heroClock = 0f;
            _heroFade = -1f;
        }

        static bool AnyPress()
        {
            // Any key, the mouse buttons, or the A/Start of any pad. Asked of each
            // device rather than the combined Keyboard.anyKey ButtonControl, which has
            // not been reliable across devices in this input stack.
            if (Keyboard.current != null && Keyboard.current.anyKey.wasPressedThisFrame)
            {
                return true;
            }

            // Only the left and right buttons count; the middle button and the wheel do not.
            Mouse mouse = Mouse.current;
            if (mouse != null && (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame))
            {
                return true;
            }

            // Every connected pad is checked, so a press on a second controller counts too.
            foreach (Gamepad pad in Gamepad.all)
            {
                if (pad.buttonSouth.wasPressedThisFrame || pad.buttonEast.wasPressedThisFrame
                                                        || pad.buttonWest.wasPressedThisFrame
                                                        || pad.buttonNorth.wasPressedThisFrame
                                                        || pad.startButton.wasPressedThisFrame
                                                        || pad.selectButton.wasPressedThisFrame)
                {
                    return true;
                }
            }

            return false;
        }

        void UpdateHero()
        {
            if (_hero == null)
            {
                return;
            }

            // Clamped to a tenth of a second so one long frame, such as the first after loading,
            // cannot eat most of the hold or jump straight through the fade. Unscaled time keeps
            // the picture running while the game clock is paused or scaled.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            _heroClock += dt;

            // A negative _heroFade means the picture is still holding. From zero upward it counts
            // seconds into the fade. BuildHero and EndHero both set it back to -1.
            if (_heroFade < 0f)
            {
                // Off while the art is loading, so it cannot jump; pulsing once it is up.
                _heroHint.style.opacity = _heroClock < HeroDeafSeconds
                    ? 0f
                    : 0.55f + 0.35f * Mathf.Sin((_heroClock - HeroDeafSeconds) * 2.4f);

                // Presses in the first HeroDeafSeconds are ignored, so a key still held from
                // launching cannot dismiss the picture. After HeroSeconds it fades on its own even
                // with no press.
                if ((_heroClock > HeroDeafSeconds && AnyPress()) || _heroClock > HeroSeconds)
                {
                    BeginHeroFade();
                }
            }
            else
            {
                // Time goes to the fade counter only. _heroClock still advances, but nothing reads
                // it once the fade has begun.
                _heroFade += dt;
                _hero.style.opacity = HeroOpacity;
                // EndHero runs once the fade is complete, when HeroOpacity has reached 0.
                if (_heroFade >= HeroFadeSeconds)
                {
                    EndHero();
                }
            }
        }

        /// <summary>Lets the title screen through and starts the button row fading in behind the picture.</summary>
        public void BeginHeroFade()
        {
            // This returns early when there is no picture or a fade is already under way, so
            // calling it more than once, or from both a key press and the timeout, only starts one
            // fade.
            if (_hero == null || _heroFade >= 0f)
            {
                return;
            }

            _heroFade = 0f;
            _heroHint.style.display = DisplayStyle.None;
            // While it holds, the picture takes the pointer so clicks cannot reach the title
            // buttons behind it. From here on clicks pass through to the title, which shows during
            // the fade.
            _hero.pickingMode = PickingMode.Ignore;

            // The title is only revealed when the flow is still on the title. In any other state
            // the picture simply fades over whatever is there.
            if (_flow.State == FlowState.Title)
            {
                Show(_title, true);
                RefreshBest();
                // Focus is given after a short delay rather than at once, which gives the
                // just-shown title a moment before its first button is focused.
                _title.schedule.Execute(() => FocusQuietly(TitleFirst)).StartingIn(50);
            }
        }

        void EndHero()
        {
            if (_hero == null)
            {
                return;
            }

            // This drops the element and every reference to it, so HeroShown turns false and
            // UpdateHero returns early from the next frame.
            _hero.RemoveFromHierarchy();
            _hero = null;
            _heroHint = null;
            _heroFade = -1f;
            if (_heroPicture != null)
            {
                // The texture was loaded from Resources just for this screen, so it is unloaded
                // once the picture is gone.
                Resources.UnloadAsset(_heroPicture);
                _heroPicture = null;
            }
        }
    }
}
