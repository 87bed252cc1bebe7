using Barnstormer.Flight;
using Barnstormer.Game;
using UnityEngine;
using UnityEngine.UIElements;

namespace Barnstormer.UI
{
    public sealed partial class GameUI : MonoBehaviour
    {
        /// <summary>Which of the controls screen's three views is showing.</summary>
        public enum ControlsTab
        {
            /// <summary>Keyboard and mouse, plus the touch controls.</summary>
            Keyboard,
            /// <summary>The gamepad's default bindings.</summary>
            Controller,
            /// <summary>The joystick's default bindings.</summary>
            Joystick
        }

        /// <summary>
        /// Which overlay is open over the game. None means no overlay is showing.
        /// </summary>
        private enum Overlay
        {
            None,
            Settings,
            Controls,
            FreeDuel,
            NewCampaign,
            CampaignMode,
            Abandon
        }

        /// <summary>The shape the cockpit window is cut to.</summary>
        public enum WindowShape
        {
            Rectangle,
            Circle,
            HalfCircle
        }
    }
}
