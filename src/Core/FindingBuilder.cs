/*
 * Accumulates one item's suspicion score: each distinct key adds its points once, the total caps
 * at 100, and only the first seven reasons are kept while later keys still score.
 */
using System;
using System.Collections.Generic;

namespace AspisGuard.Core
{
    internal class FindingBuilder
    {
        public int Score;
        public List<string> Reasons;
        public HashSet<string> Keys;
        public bool Script, Ransom, Shortcut, Startup, Packed, DoubleExtension;

        public FindingBuilder()
        {
            Reasons = new List<string>();
            Keys = new HashSet<string>(StringComparer.Ordinal);
        }

        public void Add(string key, string reason, int points)
        {
            if (!Keys.Add(key)) return;
            Score = Math.Min(100, Score + points);
            if (Reasons.Count < 7) Reasons.Add(reason);
        }
    }
}
