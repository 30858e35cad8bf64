namespace ValdeTra.Invasions
{
    /// <summary>
    /// Listed in order; zero is not a phase: Idle stands for "no phase seen yet".
    /// </summary>
    internal enum InvasionPhase
    {
        Idle = 0,
        Announced = 1,
        Marching = 2,
        Halfway = 3,
        AtBase = 4,
        Fighting = 5,
        Repelled = 6,
        Left = 7,
    }
}
