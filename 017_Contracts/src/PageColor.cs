/*
 * Colour class of a page: blank, black-and-white or colour.
 */
namespace Contracts
{
    public enum PageColor
    {
        Blank,
        BlackAndWhite,
        Color
    }
}
