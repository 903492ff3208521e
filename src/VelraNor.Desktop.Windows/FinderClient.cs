/*
 * Sends one finder request over a local named pipe and reads back one status reply, with connect,
 * write and read sharing a single three-second budget. Connection, timeout, access or parsing
 * failures return null instead of throwing.
 */
using System.Text.Json;
using System.IO.Pipes;
using VelraNor.NodeService.Core;

namespace VelraNor.Desktop.Windows;

static class FinderClient
{
    public static async Task<FinderStatus?> Send(FinderRequest request)
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await using var pipe = new NamedPipeClientStream(".", "VelraNor.PcFinder.v1",
                PipeDirection.InOut, PipeOptions.Asynchronous,
                System.Security.Principal.TokenImpersonationLevel.Identification);
            await pipe.ConnectAsync(timeout.Token);
            await FinderPipe.Write(pipe, request, timeout.Token);
            return await FinderPipe.Read<FinderStatus>(pipe, timeout.Token);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException
            or UnauthorizedAccessException or InvalidDataException or TimeoutException
            or JsonException)
        {
            return null;
        }
    }
}
