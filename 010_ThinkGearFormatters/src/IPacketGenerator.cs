namespace ThinkGear.Formatters
{
    /// <summary>
    /// This interface is for classes that pack up data and send it
    /// in some format.  The connectors use this to allow data
    /// output to be modified apart from the incoming data.
    /// </summary>
    public interface IPacketGenerator
    {
        /// <summary>
        /// Turns one batch of rows into the bytes to send; each generator chooses the format.
        /// </summary>
        byte[] Packetize(NeuroSky.ThinkGear.DataRow[] d);
        /// <summary>
        /// Controls whether raw readings are written to the output.
        /// </summary>
        bool EnableRawOutput { get; set; }
    }
}
