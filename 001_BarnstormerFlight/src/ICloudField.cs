namespace Barnstormer.Flight
{
    /// <summary>
    /// What the sim asks of a cloud field: whether a point is in cloud.
    /// </summary>
    public interface ICloudField
    {
        /// <summary>
        /// Asked per point, so callers can test any position without holding the cloud's shape.
        /// </summary>
        bool InCloud(Vec3 p);
    }
}
