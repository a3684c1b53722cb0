/*
 * Printing material kinds, taking values 0 to 3 in declaration order.
 */
namespace Contracts
{
    public enum MaterialType
    {
        Pla,
        Abs,
        Pva,
        Hips
    }
}
