/*
 * Serves a named pipe on which each connection carries one request to a PcFinder and gets the
 * finder's status back. Run starts the finder's own loop, then accepts connections one at a time.
 * Before answering a connection it opens the next listening instance, and it reads the request and
 * writes the answer under one three-second limit. Answer maps the request's command onto the
 * finder. Create builds each instance; on Windows it attaches an access list, and it marks the
 * first instance so that creation fails if the name is already served.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace VelraNor.NodeService.Core;

/// <summary>
/// The finder's pipe: each connection carries one FinderRequest, which is done, and is answered with the finder's
/// status. On Windows the PC's signed-in users may ask; the pipe is the finder's alone.
/// </summary>
public static class FinderService
{
    public const string PipeName = "VelraNor.PcFinder.v1";
    private static readonly TimeSpan AnswerWithin = TimeSpan.FromSeconds(3);

    public static async Task Run(PcFinder finder, ILog log, CancellationToken token)
    {
        // The finder's task runs beside the pipe and is awaited only after the loop ends and the
        // last listening instance is disposed.
        var finding = finder.Run(token);
        var pipe = Create(first: true);
        while (!token.IsCancellationRequested)
        {
            try
            {
                await pipe.WaitForConnectionAsync(token);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // The next instance is listening before this one is answered, so no ask finds the name gone.
            var answered = pipe;
            pipe = Create(first: false);
            await using (answered)
            {
                try
                {
                    using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
                    // One limit covers both the read and the write, so a client that connects and
                    // sends nothing holds the loop for at most three seconds.
                    limit.CancelAfter(AnswerWithin);
                    var request = await FinderPipe.Read<FinderRequest>(answered, limit.Token);
                    await FinderPipe.Write(answered, Answer(finder, request), limit.Token);
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or OperationCanceledException)
                {
                    // Only the exception's type is logged, and the loop goes on to the next
                    // client.
                    log.Write($"A finder request was dropped ({ex.GetType().Name}).");
                }
            }
        }

        await pipe.DisposeAsync();
        await finding;
    }

    public static FinderStatus Answer(PcFinder finder, FinderRequest request)
    {
        switch (request.Command)
        {
            case "PEEK":
                return finder.Peek();
            // A CHOOSE without a pin, or an unknown command, changes nothing and gets Status.
            case "CHOOSE" when request.Pin is { } pin:
                finder.Choose(pin);
                break;
            case "ASK_AGAIN":
                finder.AskAgain();
                break;
            case "NOT_THIS_SHOP":
                finder.NotThisShop();
                break;
            case "JOIN_AGAIN":
                finder.JoinAgain();
                break;
        }

        return finder.Status();
    }

    private static NamedPipeServerStream Create(bool first)
    {
        if (!OperatingSystem.IsWindows())
        {
            // At most two instances exist at once: the one being answered and the next one
            // listening.
            return new NamedPipeServerStream(PipeName, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut, 2, PipeTransmissionMode.Byte,
            first ? PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance : PipeOptions.Asynchronous, 0, 0, security);
    }
}
