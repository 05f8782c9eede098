namespace Lifeboat.Core;

/// <summary>
/// How a connection authenticates.
/// </summary>
public enum AuthKind { Key, Password }

/// <summary>
/// How commands reach the remote machine.
/// </summary>
public enum AccessMode { Shell, Agent }

/// <summary>What a backup is.</summary>
public enum ItemKind { MySql, Postgres, Folder }
