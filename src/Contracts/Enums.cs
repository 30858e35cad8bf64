namespace ValdeTra.Contracts
{
    internal enum ContractScope { Personal, Group, Weekly, Chain, Request }

    /// <summary>
    /// Explicit numbers; changing one changes the meaning of any stored or sent value.
    /// </summary>
    internal enum GameEventKind
    {
        Kill = 1, Boss = 2, Deposit = 3, Withdraw = 4, Crafted = 5,
        Pickup = 6, Build = 7, Unbuild = 8, Tame = 9, Explore = 10,
        Sail = 11, Fish = 12, Death = 13
    }

    /// <summary>
    /// Values start at 1, so zero is never a valid action.
    /// </summary>
    internal enum BoardAction
    {
        Take = 1, Abandon = 2, Reroll = 3, StartChain = 4, AbandonChain = 5,
        Claim = 6, Hello = 7, Decline = 8, HandIn = 9,
    }

    /// <summary>
    /// Values start at 1; NewRequest was numbered last and keeps 8.
    /// </summary>
    internal enum NoticeKind
    {
        Completed = 1, GroupCompleted = 2, ChainStep = 3,
        ChainDone = 4, Failed = 5, NewWeekly = 6, Progress = 7,
        NewRequest = 8
    }
}
