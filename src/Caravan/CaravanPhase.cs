/*
 * Lists four caravan phases numbered from one, leaving zero unnamed.
 */
namespace ValdeTra.Caravan
{
    internal enum CaravanPhase { Announced = 1, Here = 2, Leaving = 3, Left = 4 }
}
