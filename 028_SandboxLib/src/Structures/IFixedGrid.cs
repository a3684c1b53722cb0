namespace SandboxLib.Structures
{
    /// <summary>
    /// Covariant in the cell type, so a grid of a GridCell subtype can be used as a grid of
    /// GridCell.
    /// </summary>
    public interface IFixedGrid<out TGridCell>
        where TGridCell : GridCell
    {
        /// <summary>
        /// Called SafeLookup because it is meant to take coordinates even when they lie outside the
        /// grid. Takes (row, column), as FixedGrid does.
        /// </summary>
        TGridCell SafeLookup(int y, int x);
    }
}
