namespace ValsaLor.Engine;

/// <summary>The game build with the keys and the config hash that identify its data.</summary>
internal sealed record LaunchBuildProfile(string Build, string PrivateBuildKey, string CdnKey, string PrivateBuildConfigSha256)
{
    /// <summary>The pinned build snapshot.</summary>
    internal static LaunchBuildProfile Pinned => new(
        "1.60.1.70170",
        "ff256854f2b9a857300741132a8bea80",
        "7bfef39ed156aa00019d651013213326",
        "aff3cca772520a03781dc95096c581877e4e0447b84822b2f443f5115a193d23");
}
