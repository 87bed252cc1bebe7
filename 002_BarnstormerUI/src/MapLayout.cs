using System.Collections.Generic;
using UnityEngine;

namespace Barnstormer.UI
{
    /// <summary>
    /// What the words on a map sheet are laid out around, in the sheet's pixels: the rings drawn
    /// on it (centre and radius), whose lines words keep off, and the boxes words have already
    /// taken.
    /// </summary>
    public struct MapLayout
    {
        public List<(Vector2, float)> rings;
        public List<Rect> taken;
    }
}
