namespace Lifeboat.Core;

/// <summary>
/// What the owner restores to — one location for both database types, which is what
/// makes the Replace checkbox one control instead of two that must agree.
/// </summary>
public sealed class RestoreTarget
{
    /// <summary>
    /// This starts empty until the owner picks a target.
    /// </summary>
    public string Name { get; set; } = "";
    /// <summary>
    /// This is false by default, so restoring replaces nothing unless the owner asks.
    /// </summary>
    public bool Replace { get; set; }
}
