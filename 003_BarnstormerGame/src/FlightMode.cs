namespace Barnstormer.Game
{
    // Full 3D is the default; SideView is the side-on course geometry.
    public enum FlightMode { Full3D, SideView }
}
