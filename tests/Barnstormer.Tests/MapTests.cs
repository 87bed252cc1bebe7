using Barnstormer.Game;
using Barnstormer.UI;
using UnityEngine;
using Xunit;

namespace Barnstormer.Tests
{
    /// <summary>The map sheet the map (hold M) is drawn on.</summary>
    public class MapTests
    {
        [Fact]
        public void TerrainCornersFallOnThePicturesCornersAndPointsAreNamedByTheirSquare()
        {
            foreach (Scenery s in Sceneries.All)
            {
                Vector3 o = s.terrainOrigin, size = s.terrainSize;
                Vector2 southWest = MapSheet.OnPicture(s, o.x, o.z), northEast = MapSheet.OnPicture(s, o.x + size.x, o.z + size.z);
                Assert.Equal(0.085f, southWest.x, 4);
                Assert.Equal(0.915f, southWest.y, 4);
                Assert.Equal(0.915f, northEast.x, 4);
                Assert.Equal(0.085f, northEast.y, 4);
                Assert.Equal(o.x, MapSheet.Extent(s).xMin);
                Assert.Equal(size.z, MapSheet.Extent(s).height);

                // The north-west kilometre is A.1, the one east of it A.2, the one south of it A.7.
                Assert.Equal("A.1", MapSheet.SquareOf(s, o.x + 500f, o.z + size.z - 500f));
                Assert.Equal("A.2", MapSheet.SquareOf(s, o.x + 1500f, o.z + size.z - 500f));
                Assert.Equal("A.7", MapSheet.SquareOf(s, o.x + 500f, o.z + size.z - 1500f));
                Assert.Equal("A.1", MapSheet.SquareOf(s, o.x - 5000f, o.z + size.z + 5000f));   // Off the sheet: the edge square.
            }
        }
    }
}
