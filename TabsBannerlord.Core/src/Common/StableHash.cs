/*
 * Derives repeatable 64-bit hashes and named pseudo-random streams from one seed. Fnv1a64 turns a
 * stream name into a number, and Combine mixes that number with the seed. SplitMix then chains out
 * the four state words of a RandomStream. RandomStreams creates each named stream on its first Get
 * and keeps it in an ordinal map, so every later Get for that name continues the same sequence
 * while Draws counts the 64-bit draws taken.
 */
using System;
using System.Collections.Generic;

namespace TabsBannerlord.Core.Common
{
    public static class StableHash
    {
        /// <summary>
        /// Hashes both bytes of every UTF-16 char, low byte first, so the result depends only on
        /// the characters and not on culture or encoding; an empty string returns the starting
        /// value unchanged.
        /// </summary>
        public static ulong Fnv1a64(string s)
        {
            unchecked
            {
                ulong h = 14695981039346656037UL;
                foreach (char c in s)
                {
                    h ^= (byte)(c & 0xFF);
                    h *= 1099511628211UL;
                    h ^= (byte)((c >> 8) & 0xFF);
                    h *= 1099511628211UL;
                }
                return h;
            }
        }
        public static ulong Combine(ulong a, ulong b)
        {
            unchecked
            {
                // The two arguments are mixed differently, so swapping them gives a different
                // input to SplitMix, which then spreads the bits.
                ulong x = a ^ (b + 0x9E3779B97F4A7C15UL + (a << 6) + (a >> 2));
                return SplitMix(x);
            }
        }
        /// <summary>
        /// A pure function of its input; RandomStream feeds each output back in to get the next
        /// state word.
        /// </summary>
        public static ulong SplitMix(ulong z)
        {
            unchecked
            {
                z += 0x9E3779B97F4A7C15UL;
                z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
                z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
                return z ^ (z >> 31);
            }
        }
    }

    /// <summary>
    /// xoshiro256** with named substreams. Identical sequences on every machine; the draw count is kept
    /// with the state.
    /// </summary>
    public sealed class RandomStream
    {
        /// <summary>
        /// Public fields, so a stream can be stored and later restored; restoring all four words
        /// plus Draws resumes the exact sequence.
        /// </summary>
        public ulong S0, S1, S2, S3;
        public long Draws;
        public string Name = "";
        /// <summary>
        /// Leaves every state word zero, and an all-zero state yields only zeros, so the fields
        /// must be filled before drawing.
        /// </summary>
        public RandomStream()
        {
        }
        public RandomStream(string name, ulong seed)
        {
            Name = name;
            // Mixing the name's hash into the seed gives each named stream its own sequence under
            // one seed, and the same sequence for the same name and seed.
            ulong mixed = StableHash.Combine(seed, StableHash.Fnv1a64(name));
            S0 = StableHash.SplitMix(mixed);
            S1 = StableHash.SplitMix(S0);
            S2 = StableHash.SplitMix(S1);
            S3 = StableHash.SplitMix(S2);
            // An all-zero state would stay zero forever; forcing S0 to 1 keeps the generator
            // moving.
            if (S0 == 0 && S1 == 0 && S2 == 0 && S3 == 0) S0 = 1;
        }
        private static ulong Rotl(ulong x, int k)
        {
            return (x << k) | (x >> (64 - k));
        }
        public ulong NextULong()
        {
            unchecked
            {
                // The output is taken from S1 before the state update; every other draw method
                // goes through here, so Draws counts 64-bit draws.
                ulong result = Rotl(S1 * 5, 7) * 9;
                ulong t = S1 << 17;
                S2 ^= S0;
                S3 ^= S1;
                S1 ^= S2;
                S0 ^= S3;
                S2 ^= t;
                S3 = Rotl(S3, 45);
                Draws++;
                return result;
            }
        }
        public double NextDouble()
        {
            // The top 53 bits are scaled by 2^-53, giving a value in [0, 1) that never reaches
            // 1.0.
            return (NextULong() >> 11) * (1.0 / 9007199254740992.0);
        }
        /// <summary>Modulo bias is negligible at these ranges and keeps the draw count exact.</summary>
        public int Range(int min, int maxExclusive)
        {
            // An empty or inverted range returns min without drawing, so Draws does not move.
            if (maxExclusive <= min) return min;
            ulong span = (ulong)(maxExclusive - min);
            // Example: Range(3, 7) has span 4, so the draw modulo 4 lies in 0..3 and the result
            // lies in 3..6.
            return min + (int)(NextULong() % span);
        }
        public double Range(double min, double max)
        {
            return min + (max - min) * NextDouble();
        }
        public bool Chance(double probability)
        {
            // Probabilities at or below zero, NaN included, give false, and those at or above one
            // give true, all without drawing; only values in between use one draw.
            return probability > 0 && (probability >= 1.0 || NextDouble() < probability);
        }
        public T Pick<T>(IList<T> items)
        {
            // An empty list returns default(T) and does not draw.
            return items.Count == 0 ? default(T) : items[Range(0, items.Count)];
        }
        /// <summary>Index into the weights, -1 when every weight is zero.</summary>
        public int PickWeighted(IList<double> weights)
        {
            double total = 0;
            // Weights of zero or below are left out of both the total and the walk. Example: {2,
            // 0, 3} totals 5; a roll of 3.0 becomes 1 after index 0, skips index 1, and drops
            // below zero at index 2.
            foreach (double w in weights) if (w > 0) total += w;
            if (total <= 0) return -1;
            double roll = NextDouble() * total;
            for (int i = 0; i < weights.Count; i++)
            {
                if (weights[i] <= 0) continue;
                roll -= weights[i];
                if (roll < 0) return i;
            }
            // Floating rounding can leave the roll at or just above zero after every weight is
            // subtracted; the last positive weight is then returned.
            for (int i = weights.Count - 1; i >= 0; i--)
            {
                if (weights[i] > 0) return i;
            }
            return -1;
        }
    }

    public sealed class RandomStreams
    {
        public const string World = "world";
        public const string Movement = "movement";
        public const string Ai = "ai";
        public const string Recruitment = "recruitment";
        public const string Economy = "economy";
        public const string Battle = "battle";
        public const string AutoResolve = "autoresolve";
        public const string Captivity = "captivity";
        public const string Names = "names";
        public const string Events = "events";

        public ulong Seed;
        /// <summary>
        /// The ordinal sorted map keeps streams in a fixed order by name, regardless of culture or
        /// insertion order.
        /// </summary>
        public SortedDictionary<string, RandomStream> Streams = new SortedDictionary<string, RandomStream>(StringComparer.Ordinal);

        public RandomStreams()
        {
        }
        public RandomStreams(ulong seed)
        {
            Seed = seed;
        }
        public RandomStream Get(string name)
        {
            RandomStream s;
            // A stream is built from Seed as it is on first request; changing Seed afterwards
            // leaves existing streams untouched.
            if (!Streams.TryGetValue(name, out s))
            {
                s = new RandomStream(name, Seed);
                Streams[name] = s;
            }
            return s;
        }
    }
}
