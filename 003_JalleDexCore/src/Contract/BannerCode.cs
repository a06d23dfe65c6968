/*
 * Validates a dot-separated banner code and rewrites it in a normal form, then compares codes and
 * reads colour ids from that form. TryCanonicalize is the single parser: Equivalent and
 * TryGetTeamColorIds call it first and work only on its output, so every rule it enforces also
 * gates them.
 */
namespace JalleDex.Core.Contract
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    public static class BannerCode
    {
        public const int FieldsPerLayer = 10;
        public const int MinimumLayers = 2;
        public const int MaximumLayers = 33;

        public static bool TryCanonicalize(string code, out string canonical, out string problem)
        {
            // canonical stays empty on every failure path, and problem is set just before each
            // return.
            canonical = string.Empty;
            if (string.IsNullOrWhiteSpace(code))
            {
                problem = "the banner code is empty";
                return false;
            }

            var fields = code.Split('.');
            // Each layer is exactly ten fields, so 25 fields fail here and 30 fields make three
            // layers.
            if (fields.Length % FieldsPerLayer != 0)
            {
                problem = string.Format("the banner code has {0} fields, not complete groups of {1}", fields.Length, FieldsPerLayer);
                return false;
            }

            var layers = fields.Length / FieldsPerLayer;
            if (layers < MinimumLayers)
            {
                problem = "the custom-battle banner code needs a background and an emblem layer";
                return false;
            }

            if (layers > MaximumLayers)
            {
                problem = string.Format("the banner code has {0} layers; Bannerlord permits at most {1}", layers, MaximumLayers);
                return false;
            }

            var values = new List<int>(fields.Length);
            for (var index = 0; index < fields.Length; index++)
            {
                // Only a leading sign is allowed, so whitespace, decimals and values outside the
                // int range fail here. Leading zeros and a plus sign parse and are dropped when
                // the value is written back, so "+07" becomes "7".
                if (!int.TryParse(fields[index], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value))
                {
                    problem = string.Format("banner field {0} is not an integer", index + 1);
                    return false;
                }

                var position = index % FieldsPerLayer;
                // Positions 7 and 8 of every layer must be 0 or 1; for example, index 27 is
                // position 7 of layer 3.
                if ((position == 7 || position == 8) && value != 0 && value != 1)
                {
                    var role = position == 7 ? "stroke" : "mirror";
                    problem = string.Format("banner layer {0} has a {1} value other than 0 or 1", index / FieldsPerLayer + 1, role);
                    return false;
                }

                values.Add(value);
            }

            canonical = string.Join(".", values.ConvertAll(value => value.ToString(CultureInfo.InvariantCulture)));
            problem = string.Empty;
            return true;
        }

        public static bool Equivalent(string left, string right)
        {
            // A code that fails to parse is equivalent to nothing, not even an identical string.
            return TryCanonicalize(left, out var leftCanonical, out _)
                && TryCanonicalize(right, out var rightCanonical, out _)
                && string.Equals(leftCanonical, rightCanonical, StringComparison.Ordinal);
        }

        public static bool TryGetTeamColorIds(string code, out int primaryColorId, out int secondaryColorId, out string problem)
        {
            primaryColorId = 0;
            secondaryColorId = 0;
            if (!TryCanonicalize(code, out var canonical, out problem))
            {
                return false;
            }

            var values = canonical.Split('.');
            // Reads the second field of each of the first two layers (indexes 1 and 11). The
            // two-layer minimum guarantees at least 20 fields, and each value was already parsed
            // once, so neither parse can fail here.
            primaryColorId = int.Parse(values[1], CultureInfo.InvariantCulture);
            secondaryColorId = int.Parse(values[11], CultureInfo.InvariantCulture);
            problem = string.Empty;
            return true;
        }
    }
}
