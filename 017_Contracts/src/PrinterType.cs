namespace Contracts
{
    /// <summary>
    /// Printer types, used by name.
    /// </summary>
    public enum PrinterType
    {
        DeeGreen,
        DeeRed,
        DeeBlue,
    }
}
