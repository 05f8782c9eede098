using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace Lifeboat.Core;

/// <summary>A request from a later copy of Lifeboat that wanted this one to do something.</summary>
public sealed class Command
{
    public string Cmd { get; set; } = "";
    public List<string> Args { get; set; } = new();
}

/// <summary>
/// How a later launch talks to the copy already running.
/// One line of JSON in, one line of text out.
/// </summary>
public static class Ipc
{
    /// <summary>
    /// Answers are sent as one line, so line breaks are replaced with this separator and restored
    /// by Ask.
    /// </summary>
    private static readonly string Sep = '\u0001'.ToString();

    /// <summary>
    /// The instance key keeps separate installs or users from answering each other's commands.
    /// </summary>
    private static string Name => "Lifeboat" + Paths.InstanceKey + ".cmd";

    /// <summary>Listen for commands on a background thread. Handle each one, and never throw.</summary>
    public static void Serve(Func<Command, string> handle, CancellationToken ct)
    {
        new Thread(() =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Asynchronous, so waiting for a connection can be cancelled.
                    using var pipe = new NamedPipeServerStream(Name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                        PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                    // Only this wait observes the token; a connected client is served to the end
                    // before cancellation is seen again.
                    pipe.WaitForConnectionAsync(ct).GetAwaiter().GetResult();
                    using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, true);
                    using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true);
                    var line = reader.ReadLine();
                    var answer = "";
                    // Empty lines and lines of 8,000,000 characters or more are not handled; the
                    // client still gets an empty answer.
                    if (line != null && line.Length > 0 && line.Length < 8_000_000)
                    {
                        try
                        {
                            answer = handle(JsonSerializer.Deserialize<Command>(line) ?? new Command());
                        }
                        catch (Exception ex)
                        {
                            answer = "error: " + ex.Message;
                        }
                    }

                    writer.WriteLine(answer.ReplaceLineEndings(Sep));
                    writer.Flush();
                    // Wait for the client to take what was written before the stream is closed, which would otherwise discard a short-lived answer.
                    try { pipe.WaitForPipeDrain(); } catch { }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    Log.Write("Command pipe: " + ex.Message);
                    // A short pause after a failure keeps a pipe that keeps failing from spinning
                    // the thread.
                    Thread.Sleep(500);
                }
            }
        })
        { IsBackground = true, Name = "Lifeboat commands" }.Start();
    }

    /// <summary>Ask the running copy to do something. Null means nobody answered (it is not running).</summary>
    public static string? Ask(Command command, int timeoutMs = 2500)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            // If no copy is listening within the timeout, this throws TimeoutException and the
            // caller gets null.
            pipe.Connect(timeoutMs);
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, true);
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true);
            writer.WriteLine(JsonSerializer.Serialize(command));
            writer.Flush();
            var line = reader.ReadLine() ?? "";
            return line.Replace(Sep, Environment.NewLine);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
