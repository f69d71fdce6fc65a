namespace ZalraRia.Saga.Skills
{
    /// <summary>
    /// Who may be credited for a woodcutting swing, no matter which way the request reached us.
    /// The rules stay pure so they can be checked without a world.
    /// </summary>
    public static class WoodCreditRules
    {
        /// <summary>The tool tier the experience caps are measured at.</summary>
        public const int MaxToolTier = 4;

        /// <summary>
        /// The most experience one fell or one split may credit, measured at <see cref="MaxToolTier"/>.
        /// </summary>
        public static float Cap(WoodValues values, bool fell) => fell
            ? WoodExperience.FellAmount(values, MaxToolTier)
            : WoodExperience.SplitAmount(values, MaxToolTier, true);

        /// <summary>
        /// <paramref name="amount"/> held between nothing and <paramref name="cap"/>. A NaN, infinite or
        /// non-positive amount or cap gives zero.
        /// </summary>
        public static float Clamp(float amount, float cap)
        {
            // A NaN amount fails every comparison, so it is caught explicitly rather than left to
            // the amount <= 0 test.
            if (float.IsNaN(amount) || float.IsInfinity(amount) || amount <= 0f)
            {
                return 0f;
            }
            // A bad cap zeroes the credit instead of letting the raw amount through uncapped.
            if (float.IsNaN(cap) || float.IsInfinity(cap) || cap <= 0f)
            {
                return 0f;
            }
            // With both inputs finite and positive, the result lies in (0, cap]; for example 12
            // against a cap of 8 gives 8.
            return amount < cap ? amount : cap;
        }

        /// <summary>
        /// A chain counter clamped to [0, <paramref name="maxChain"/>]; a negative maximum counts as zero.
        /// </summary>
        public static int ClampChain(int chain, int maxChain)
        {
            // Forcing the maximum to zero first means the result is never negative, even when
            // maxChain is negative.
            if (maxChain < 0)
            {
                maxChain = 0;
            }

            if (chain < 0)
            {
                return 0;
            }

            // For example, a chain of 7 with a maximum of 5 gives 5.
            return chain > maxChain ? maxChain : chain;
        }

        /// <summary>
        /// Whether the source has the shape the swing claims: a fell needs a tree, a split a log, and the
        /// source must be exactly one of the two.
        /// </summary>
        public static bool KindMatches(bool sourceIsTree, bool sourceIsLog, bool fell) => sourceIsTree != sourceIsLog && (fell && sourceIsTree || !fell && sourceIsLog);

        /// <summary>
        /// Whether the server credits a client's request: this process is the server, the sender owns
        /// the source, the source matches the shape, and this is the first such request for it.
        /// </summary>
        public static bool ServerAccepts(bool server, bool senderOwnsSource, bool kindMatchesSource, bool firstForSource) => server && senderOwnsSource && kindMatchesSource && firstForSource;

        /// <summary>Whether a client still accepts the request: only what the server itself vouched for.</summary>
        public static bool ClientAccepts(bool senderIsServer) => senderIsServer;
    }
}
