namespace JalleDex.Core.Battlefield
{
    /// <summary>What CK3's snow map says about one place on its globe, at one date.</summary>
    public sealed record MapSnowReading(double? Cover, string Why)
    {
        /// <summary>What CK3 draws at that place, in the `0..1` of `MapSnow.Cover`; unknown is faded out.</summary>
        public double? Cover { get; init; } = Cover;

        /// <summary>Where it came from, which is the thing to check when it is wrong.</summary>
        public string Why { get; init; } = Why;

        /// <summary>
        /// Whether CK3 colours the place white, `Cover` at least `MapSnow.WhiteCover`,
        /// `null` when it does not know: a hand painting coloured for snow reads
        /// this, and a common being era white does its own test the same way.
        /// </summary>
        public bool? White => Cover.HasValue ? Cover.Value >= MapSnow.WhiteCover : (bool?)null;

        /// <summary>A place there is no reading for, faded out, with the reason.</summary>
        public static MapSnowReading Unknown(string why) => new MapSnowReading(null, why);
    }
}
