namespace Lifeboat.Core;

/// <summary>A server as the wall sees it.</summary>
public sealed record ServerStatus(RunRecord? LastGood, RunRecord? LastRun, bool Overdue, DateTime? Next, bool Running, bool Queued);
