/*
 * Value syntax kinds: name, integer, keyword, enum and one-set-of.
 */
namespace JobModifier
{
    internal enum Syntax
    {
        Name,
        Integer,
        Keyword,
        Enum,
        OneSetOf
    }
}
