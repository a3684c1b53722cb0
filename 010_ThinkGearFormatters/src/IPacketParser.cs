namespace ThinkGear.Formatters
{
    /// <summary>
    /// This interface is for classes that extract payload data from
    /// incoming headsets or playbacks.
    /// </summary>
    public interface IPacketParser
    {
        /// <summary>
        /// length gives how much of b is valid data.
        /// </summary>
        NeuroSky.ThinkGear.DataRow[] Parse(byte[] b, int length);
    }
}
