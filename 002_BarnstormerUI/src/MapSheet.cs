using Barnstormer.Game;
using UnityEngine;

namespace Barnstormer.UI
{
    /// <summary>
    /// The painted map sheet of a scenery. It covers the scenery's whole terrain, north (+z) at
    /// the top, inside a blank border of 85 px on a 1000 px sheet, so the ground fills the
    /// middle 830 px.
    /// </summary>
    public static class MapSheet
    {
        /// <summary>The border's share of the sheet on each side.</summary>
        const float Border = 0.085f;

        /// <summary>The ground's share of the sheet, between the borders.</summary>
        const float Ground = 1f - 2f * Border;

        /// <summary>A ground square in this many metres has its own number on the sheet.</summary>
        const float Square = 1000f;

        /// <summary>
        /// The Resources path of the sheet's picture. Summer and winter share one sheet, as they
        /// share their marks (MapHole.sheet is the summer id).
        /// </summary>
        public static string Picture(Scenery s) => "Maps/" + s.summerId;

        /// <summary>The ground the sheet covers: x across, and z from the south edge up.</summary>
        public static Rect Extent(Scenery s) =>
            new Rect(s.terrainOrigin.x, s.terrainOrigin.z, s.terrainSize.x, s.terrainSize.z);

        /// <summary>
        /// Where the ground point (x, z) falls on the picture, as a fraction of its width and
        /// height from the top left. A point off the terrain falls outside the ground's part.
        /// </summary>
        public static Vector2 OnPicture(Scenery s, float x, float z)
        {
            Rect e = Extent(s);
            return new Vector2(Border + Ground * (x - e.xMin) / e.width,
                               Border + Ground * (e.yMax - z) / e.height);
        }

        /// <summary>
        /// The map reference of the square the ground point (x, z) lies in, as a trench map
        /// gives it: a letter for the 6 km square, A onward from the north-west corner and
        /// along each row, then the number of the 1 km square in it, 1 to 36 along its rows;
        /// "F.14", say. A point off the sheet takes the nearest square at its edge.
        /// </summary>
        public static string SquareOf(Scenery s, float x, float z)
        {
            Rect e = Extent(s);
            int columns = Mathf.Max(1, Mathf.CeilToInt(e.width / Square));
            int rows = Mathf.Max(1, Mathf.CeilToInt(e.height / Square));
            int i = Mathf.Clamp(Mathf.FloorToInt((x - e.xMin) / Square), 0, columns - 1);
            int j = Mathf.Clamp(Mathf.FloorToInt((e.yMax - z) / Square), 0, rows - 1);
            // Six small squares to a lettered one each way; a part-square at the east or south
            // edge still gets its own letter.
            int lettersAcross = (columns + 5) / 6;
            char letter = (char)('A' + j / 6 * lettersAcross + i / 6);
            int number = j % 6 * 6 + i % 6 + 1;
            return letter + "." + number;
        }
    }
}
