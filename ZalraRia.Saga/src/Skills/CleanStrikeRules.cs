namespace ZalraRia.Saga.Skills
{
    /// <summary>
    /// Which deferred clean strikes still bank their mine XP: the strike must be active, the rock owned,
    /// the miner present and owned by the sender, and the area not negative.
    /// </summary>
    public static class CleanStrikeRules
    {
        /// <summary>
        /// A negative area rejects the strike; zero still keeps it.
        /// </summary>
        public static bool Keep(bool active, bool ownsRock, bool minerPresent, bool senderOwnsMiner, int area) => active && ownsRock && minerPresent && senderOwnsMiner && area >= 0;
    }
}
