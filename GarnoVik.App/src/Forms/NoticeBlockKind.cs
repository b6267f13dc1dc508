/*
 * Names the kinds of notice block, each pinned to a fixed integer.
 */
namespace GarnoVik.App.Forms
{
    internal enum NoticeBlockKind
    {
        Headline = 0,
        Sub = 1,
        Section = 2,
        Item = 3,
        Force = 4
    }
}
