/*
 * Names a request side by realm name, then culture, then role; Diagnostic returns a note on the
 * name's source or fallback.
 */
using JalleDex.Core.Ck3;

namespace JalleDex.Core.Contract;

public static class RequestSideName
{
    public static string Of(RequestSide side)
    {
        if (!string.IsNullOrWhiteSpace(side.RealmName?.Name))
        {
            return side.RealmName.Name;
        }

        // Whitespace-only culture counts as missing, so the role's enum name is used.
        if (string.IsNullOrWhiteSpace(side.Culture))
        {
            return side.Role.ToString();
        }

        return side.Culture;
    }

    public static string? Diagnostic(RequestSide side)
    {
        // Exact primary titles get no note; other cases are matched by source, then culture.
        return side.RealmName?.Source switch
        {
            RealmNameSource.ExactPrimaryTitle => null,
            RealmNameSource.HighestTierHeldApproximation =>
                "realm name uses the main participant's highest-tier held-title approximation",
            _ when !string.IsNullOrWhiteSpace(side.Culture) =>
                "realm name unavailable; using the Bannerlord culture label",
            _ => "realm name and culture unavailable; using the combat role"
        };
    }
}
