namespace ValsaLor.Engine;

/// <summary>A language understood by the game client.</summary>
internal sealed record GameLanguage(string Id, string Label, string Locale)
{
    /// <summary>
    /// List controls show the Label rather than the record's text.
    /// </summary>
    public override string ToString() => Label;
}
