namespace VelraNor.NodeService.Core;

using System.Diagnostics;

/// <summary>
/// Reading a child process's output line by line.
/// </summary>
public static class ProcessTools
{
    /// <summary>How long the output is still read after the process ended.</summary>
    private static readonly TimeSpan DrainLimit = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Hands every line the process writes, on either stream, to <paramref name="line"/>. Call it before the
    /// process starts; the task ends once both streams are closed.
    /// </summary>
    public static Task Capture(Process process, Action<string> line)
    {
        var output = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var error = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        process.OutputDataReceived += (_, e) => Take(e.Data, output);
        process.ErrorDataReceived += (_, e) => Take(e.Data, error);
        return Task.WhenAll(output.Task, error.Task);

        void Take(string? data, TaskCompletionSource closed)
        {
            if (data is null)
            {
                closed.TrySetResult();
            }
            else
            {
                line(data);
            }
        }
    }

    /// <summary>
    /// Waits for the last lines, at most <see cref="DrainLimit"/>: a child the process left behind may hold its
    /// streams open.
    /// </summary>
    public static Task Drain(Task output) => Task.WhenAny(output, Task.Delay(DrainLimit));
}
