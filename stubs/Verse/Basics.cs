// Stand-in for the host game: log, random numbers, startup attribute and collection helpers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute
    {
    }

    /// <summary>
    /// This stub keeps every line in memory and echoes it to the console, where the host game
    /// writes to its own log instead.
    /// </summary>
    public static class Log
    {
        /// <summary>Every line logged, in order, with its level: "Message", "Warning" or "Error".</summary>
        public static readonly List<KeyValuePair<string, string>> Lines = new List<KeyValuePair<string, string>>();

        public static void Message(string text) => Add("Message", text);
        public static void Warning(string text) => Add("Warning", text);
        public static void Error(string text) => Add("Error", text);

        private static void Add(string level, string text)
        {
            Lines.Add(new KeyValuePair<string, string>(level, text));
            Console.WriteLine(level + ": " + text);
        }
    }

    public static class Rand
    {
        private static Random random = new Random();

        public static int Seed
        {
            set => random = new Random(value);
        }

        public static float Value => (float)random.NextDouble();
        public static bool Bool => random.Next(2) == 0;

        public static int RangeInclusive(int min, int max) => max <= min ? min : random.Next(min, max + 1);
        public static int Range(int min, int max) => max <= min ? min : random.Next(min, max);
        public static float Range(float min, float max) => min + (max - min) * Value;
        public static bool Chance(float chance) => chance >= 1f || (chance > 0f && Value < chance);

        public static T Element<T>(T a, T b) => Bool ? a : b;

        public static T Element<T>(T a, T b, T c)
        {
            int i = random.Next(3);
            return i == 0 ? a : (i == 1 ? b : c);
        }
    }

    public static class GenCollection
    {
        public static T RandomElementWithFallback<T>(this IEnumerable<T> source, T fallback = default)
        {
            IList<T> list = source as IList<T> ?? source.ToList();
            return list.Count == 0 ? fallback : list[Rand.Range(0, list.Count)];
        }

        public static void Shuffle<T>(this IList<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = Rand.RangeInclusive(0, i);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }
    }
}
