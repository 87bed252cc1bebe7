using Barnstormer.Flight;
using Xunit;

namespace Barnstormer.Tests
{
    public class FlightTests
    {
        [Fact]
        public void Placeholder() { Assert.Equal(0f, Vec3.Zero.Length); }
    }
}
