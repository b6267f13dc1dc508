/*
 * Names the icons a button may carry, each with an explicit integer value.
 */
namespace GarnoVik.App
{
    internal enum ButtonGlyph
    {
        /// <summary>
        /// Zero, so an unset glyph field reads as None.
        /// </summary>
        None = 0,
        Check = 1,
        Cross = 2,
        Plus = 3,
        Search = 4,
        Edit = 5,
        Trash = 6,
        Tag = 7,
        Scan = 8,
        Download = 9,
        Upload = 10,
        List = 11,
        Grid = 12,
        Refresh = 13
    }
}
