/// <summary>
/// Returns every message unchanged, so errors show the English text as written.
/// </summary>
internal static class Localizer
    {
    public static string Localize(string text)
        {
        return text;
        }
    }
