// Stands in for Unity's player: opens the main scene, runs the frames, shows the screen as text
// and takes typed lines in place of the keyboard and the mouse.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using UnityEngine.UIElements.StandIn;

namespace Barnstormer.Player
{
    public static class Program
    {
        const float FrameSeconds = 1f / 60f;

        static int Main()
        {
            Scenes.BuildMain();
            Run(0.5f);
            string line;
            while (!Engine.QuitRequested && (line = Console.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#")) continue;
                string rest = line.Trim().Substring(words[0].Length).Trim();
                try
                {
                    switch (words[0])
                    {
                        case "wait": Run(Seconds(words, 1, 1f)); break;
                        case "press": Hold(words.Length > 1 ? words[1] : "", FrameSeconds); break;
                        case "hold": Hold(words.Length > 1 ? words[1] : "", Seconds(words, 2, 1f)); break;
                        case "down": Engine.Press(Control(rest)); Engine.Frame(FrameSeconds); break;
                        case "up": Engine.Release(Control(rest)); Engine.Frame(FrameSeconds); break;
                        case "click": Click(rest); break;
                        case "slide": Slide(rest.Substring(0, Math.Max(0, rest.LastIndexOf(' '))).Trim(), Seconds(words, words.Length - 1, float.NaN)); break;
                        case "screen": Screen(); break;
                        case "quit": Engine.Quit(); return 0;
                        default: Console.WriteLine("? wait SECONDS | press KEY[+KEY] | hold KEY[+KEY] SECONDS | down KEY | up KEY | click TEXT | slide LABEL VALUE | screen | quit"); break;
                    }
                }
                catch (ArgumentException e)
                {
                    Console.WriteLine("? " + e.Message);
                }
            }
            Engine.Quit();
            return 0;
        }

        static float Seconds(string[] words, int at, float otherwise) =>
            words.Length > at && float.TryParse(words[at], NumberStyles.Float, CultureInfo.InvariantCulture, out float s) ? s : otherwise;

        public static void Run(float seconds)
        {
            for (float t = 0f; t < seconds && !Engine.QuitRequested; t += FrameSeconds) Engine.Frame(FrameSeconds);
        }

        /// <summary>A key name is a keyboard key ("w", "escape", "leftCommand") or a whole control path ("&lt;Gamepad&gt;/buttonSouth").</summary>
        static string Control(string key) => key.StartsWith("<") ? key : "<Keyboard>/" + key;

        /// <summary>Keys down together for a while, then up. The keys and pad buttons that Unity's UI input
        /// reads also reach the screen: the arrows, Tab and the d-pad move the focus, Enter and the south
        /// button submit, Esc and the east button cancel.</summary>
        public static void Hold(string keys, float seconds)
        {
            string[] controls = keys.Split('+', StringSplitOptions.RemoveEmptyEntries).Select(Control).ToArray();
            foreach (string c in controls) Engine.Press(c);
            VisualElement root = Root();
            if (root != null)
                foreach (string c in controls)
                    switch (c.ToLowerInvariant())
                    {
                        case "<keyboard>/downarrow": case "<keyboard>/rightarrow": case "<gamepad>/dpad/down": case "<gamepad>/dpad/right":
                            UiDriver.Move(root, 1); break;
                        case "<keyboard>/uparrow": case "<keyboard>/leftarrow": case "<gamepad>/dpad/up": case "<gamepad>/dpad/left":
                            UiDriver.Move(root, -1); break;
                        case "<keyboard>/tab": UiDriver.Move(root, controls.Any(k => k.EndsWith("shift", StringComparison.OrdinalIgnoreCase)) ? -1 : 1); break;
                        case "<keyboard>/enter": case "<gamepad>/buttonsouth": UiDriver.Submit(root); break;
                        case "<keyboard>/escape": case "<gamepad>/buttoneast": UiDriver.Cancel(root); break;
                    }
            Run(Math.Max(seconds, FrameSeconds));
            foreach (string c in controls) Engine.Release(c);
            Engine.Frame(FrameSeconds);
        }

        public static VisualElement Root() => UnityEngine.Object.FindAnyObjectByType<UIDocument>()?.rootVisualElement;

        /// <summary>Clicks the visible button whose text is the one typed, or begins with it.</summary>
        public static bool Click(string text)
        {
            VisualElement root = Root();
            var buttons = root == null ? new List<Button>() : root.Query<Button>().Where(UiDriver.Visible).ToList();
            Button button = buttons.FirstOrDefault(b => string.Equals(b.text.Trim(), text, StringComparison.OrdinalIgnoreCase))
                            ?? buttons.FirstOrDefault(b => b.text.Trim().StartsWith(text, StringComparison.OrdinalIgnoreCase));
            if (button == null)
            {
                Console.WriteLine("? no button \"" + text + "\" on the screen");
                return false;
            }
            UiDriver.Click(button);
            Engine.Frame(FrameSeconds);
            return true;
        }

        /// <summary>Drags the visible slider of the row with that label (or a label beginning with it) to the value.</summary>
        static void Slide(string label, float value)
        {
            VisualElement root = Root();
            Slider slider = root?.Query<Slider>().Where(UiDriver.Visible).ToList().FirstOrDefault(x => x.parent.Query<TextElement>().First() is TextElement t
                && t.text.Trim().StartsWith(label, StringComparison.OrdinalIgnoreCase));
            if (slider == null || label.Length == 0 || float.IsNaN(value))
            {
                Console.WriteLine("? no slider \"" + label + "\" on the screen, or no value");
                return;
            }
            UiDriver.Slide(slider, value);
            Engine.Frame(FrameSeconds);
        }

        /// <summary>The visible words of the screen, in order; buttons in brackets.</summary>
        public static List<string> ScreenLines()
        {
            var lines = new List<string>();
            VisualElement root = Root();
            if (root != null)
                foreach (TextElement e in root.Query<TextElement>().Where(UiDriver.Visible).ToList())
                {
                    string text = e.text.Trim();
                    if (text.Length > 0) lines.Add(e is Button ? "[" + text + "]" : text);
                }
            return lines;
        }

        static void Screen()
        {
            Console.WriteLine("--- screen ---");
            foreach (string line in ScreenLines()) Console.WriteLine(line);
            Console.WriteLine("--------------");
        }
    }
}
