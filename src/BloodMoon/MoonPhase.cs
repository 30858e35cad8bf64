/*
 * Lists the three blood moon phases, with None as the default.
 */
namespace ValdeTra.BloodMoon
{
    internal enum MoonPhase { None, Announced, Risen }
}
