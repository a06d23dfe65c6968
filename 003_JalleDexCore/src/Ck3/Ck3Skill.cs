/*
 * Renders an optional skill as invariant-culture digits, or as the Unread marker when it is null.
 */
using System.Globalization;

namespace JalleDex.Core.Ck3;

    public static class Ck3Skill
    {
        public const string Unread = "unread";

        public static string Describe(int? skill) => skill is int value
            ? value.ToString(CultureInfo.InvariantCulture)
            : Unread;
    }
