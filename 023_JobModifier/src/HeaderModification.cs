namespace JobModifier
{
    /// <summary>
    /// Encapsulates modification information.
    /// </summary>
    public class HeaderModification
    {
        /// <summary>
        /// May be null.
        /// </summary>
        public readonly string Pattern;

        /// <summary>
        /// Text that replaces the matched line. When built by the extension methods it ends with
        /// "\n".
        /// </summary>
        public readonly string Substitution;
        /// <summary>
        /// When true, the substitution is inserted before the insertion line if Pattern matches
        /// nothing.
        /// </summary>
        public readonly bool AddWhenNotFoundBeforeInsertionLine;

        /// <summary>
        /// Initializes new instance of HeaderModification.
        /// </summary>
        /// <param name="pattern">May be null.</param>
        public HeaderModification(string pattern, string substitution, bool addWhenNotFoundBeforeInsertionLine)
        {
            Pattern = pattern;
            Substitution = substitution;
            AddWhenNotFoundBeforeInsertionLine = addWhenNotFoundBeforeInsertionLine;
        }
    }
}
