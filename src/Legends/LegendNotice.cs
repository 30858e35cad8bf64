/*
 * Lists the four legend notice kinds, numbered from one.
 */
namespace ValdeTra.Legends
{
    internal enum LegendNotice
    {
        Spawned = 1,
        Killed = 2,
        Gone = 3,
        Reminder = 4
    }
}
