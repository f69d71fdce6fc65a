using System;

namespace ZalraRia.Saga.Skills
{
    /// <summary>
    /// The string hash that turns a skill identity into its numeric type, kept bit for bit: a pair of
    /// unchecked 32-bit <c>hash = ((hash &lt;&lt; 5) + hash) ^ ch</c> hashes over the even and odd chars,
    /// combined as <c>even + odd * 1566083941</c>.
    /// </summary>
    public static class SkillHash
    {
        /// <summary>
        /// The identity must be hashed exactly as the game does, or custom skill types will not
        /// match its saved data.
        /// </summary>
        public static int Of(string text)
        {
            if (text == null)
            {
                throw new ArgumentNullException(nameof(text));
            }

            // Both halves start from the same seed.
            int even = 5381;
            int odd = even;
            // A NUL char ends the hash early, as it would in a C string.
            for (int i = 0; i < text.Length && text[i] != 0; i += 2)
            {
                even = ((even << 5) + even) ^ text[i];
                // On an odd-length text, the last char feeds only the first half.
                if (i == text.Length - 1 || text[i + 1] == 0)
                {
                    break;
                }

                odd = ((odd << 5) + odd) ^ text[i + 1];
            }

            // Overflow wraps, because the project default is unchecked arithmetic.
            return even + odd * 1566083941;
        }

        /// <summary>
        /// <see cref="Of"/> with the sign bit cleared, so the type is never negative.
        /// </summary>
        public static int CustomType(string identity)
        {
            // Masking keeps only the low 31 bits, so the result is never negative.
            return Of(identity) & int.MaxValue;
        }
    }
}
