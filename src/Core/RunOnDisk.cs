using System.Text.Json;

namespace Lifeboat.Core;

/// <summary>
/// What a run WAS, as a value. <see cref="Root"/> is where this row says the run's folder is;
/// <see cref="Folder"/> is what was actually found there.
/// </summary>
public sealed record RunOnDisk(string Root, string Folder, Manifest Manifest)
{
    /// <summary>
    /// Both values come from the manifest rather than the folder name, so renaming a folder does
    /// not change them.
    /// </summary>
    public string ServerName => Manifest.Server;

    public DateTimeOffset When => Manifest.Started;
}
