namespace Barnstormer.Game
{
    // The looks a ground-attack target can take: battery, works, dump, depot,
    // rail yard, hangars. None is no target.
    public enum TargetLook { None, Battery, Works, Dump, Depot, RailYard, Hangars }
}
