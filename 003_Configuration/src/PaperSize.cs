/*
 * Default paper size; A4 is zero and so also the enum default.
 */
namespace Configuration
{
    public enum PaperSize
    {
        A4 = 0,
        Letter = 1
    }
}
