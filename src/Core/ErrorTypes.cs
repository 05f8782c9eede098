/*
 * Holds what a program run on the server returned, with a short readable reason for failure, and
 * an exception that carries a seen host key alongside its message.
 */
namespace Lifeboat.Core;

using Renci.SshNet;
using System.Security.Cryptography;

/// <summary>A program run on the server, and what it said.</summary>
public sealed class ExecResult
{
    public int Code { get; init; }
    public string Out { get; init; } = "";
    public string Err { get; init; } = "";
    public long Bytes { get; init; }
    public bool Ok => Code == 0;
    public string Why
    {
        get
        {
            // An agent line starting "ERR " wins over standard error, which wins over standard
            // output, and the result is cut to 600 characters.
            var agent = Out.Split('\n').FirstOrDefault(l => l.StartsWith("ERR ", StringComparison.Ordinal))
                ?[4..].Trim() ?? "";
            var t = agent != "" ? agent : (Err.Trim() != "" ? Err.Trim() : Out.Trim());
            if (t.Length > 600) t = t[..600] + "…";
            return t != "" ? t : $"the server answered with code {Code}";
        }
    }
}

public sealed class HostKeyException : System.Exception
{
    public HostKeyException(string message, string seen) : base(message) => Seen = seen;
    public string Seen { get; }
}
