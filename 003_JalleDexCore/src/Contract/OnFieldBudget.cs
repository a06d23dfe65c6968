namespace JalleDex.Core.Contract;

/// <summary>How many soldiers a request may ask to have on the field at once: 200 up to 6000, or 3000 in a siege.</summary>
public static class OnFieldBudget
{
    public const int Least = 200, MostInTheField = 6000, MostInASiege = 3000;

    public static bool IsValidRequest(int onField, bool siege) => onField >= Least && onField <= Most(siege);

    public static int ClampRequest(int onField, bool siege) => Math.Min(Math.Max(onField, Least), Most(siege));

    private static int Most(bool siege) => siege ? MostInASiege : MostInTheField;
}
