namespace TalnoVel.Windows.Resources;

/// <summary>A label in the language LocalizationManager applied last: English or Russian.</summary>
public static class AppStrings
{
    public static string Text(string english, string russian) => LocalizationManager.IsRussian ? russian : english;
}
