/// <summary>
/// Holds version strings; FullVersion appends AppVersionTimestamp to ManualVersion after a dot.
/// </summary>
internal class AssemblyVersionConstants
{
    public const string ManualVersion = "0.1.122";
    public const string FullVersion = ManualVersion + "." + AppVersionTimestamp;
    private const string AppVersionTimestamp = "6838";
}
