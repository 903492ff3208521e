/*
 * Gives .NET Framework 4.8 the newer members this project calls, so code written for newer
 * frameworks builds against it: the Windows Forms startup call, a named pipe client that can be
 * disposed asynchronously, a settable StandardInputEncoding, TextBox.PlaceholderText and a
 * WaitForExit that takes a TimeSpan. The pipe class keeps the framework's name inside this
 * namespace and passes each stream call on to a wrapped framework pipe.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace VelraNor.Desktop.Windows;

// What net48 lacks of the newer Windows Forms and process calls, and Polyfill does not bring.
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

// The framework's pipe client, which net48 cannot dispose asynchronously.
internal sealed class NamedPipeClientStream(string server, string name, PipeDirection direction, PipeOptions options,
    TokenImpersonationLevel impersonation) : Stream, IAsyncDisposable
{
    private readonly System.IO.Pipes.NamedPipeClientStream pipe = new(server, name, direction, options, impersonation);

    public Task ConnectAsync(CancellationToken token) => pipe.ConnectAsync(token);
    public override bool CanRead => pipe.CanRead;
    public override bool CanSeek => false;
    public override bool CanWrite => pipe.CanWrite;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() => pipe.Flush();
    public override int Read(byte[] buffer, int offset, int count) => pipe.Read(buffer, offset, count);
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token) => pipe.ReadAsync(buffer, offset, count, token);
    public override void Write(byte[] buffer, int offset, int count) => pipe.Write(buffer, offset, count);
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token) => pipe.WriteAsync(buffer, offset, count, token);
    public override Task FlushAsync(CancellationToken token) => pipe.FlushAsync(token);
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    /// <summary>
    /// Disposes the wrapped pipe whether or not disposing is true.
    /// </summary>
    protected override void Dispose(bool disposing) => pipe.Dispose();

    public ValueTask DisposeAsync()
    {
        // Completes at once; the pipe is closed before the call returns.
        Dispose();
        return default;
    }
}

internal static class Net48
{
    extension(ProcessStartInfo info)
    {
        // net48 writes a child's redirected input in the console's input encoding.
        public Encoding StandardInputEncoding
        {
            // The setter changes the console's input encoding for this whole process, not just for
            // the child; an IOException leaves the encoding as it was.
            get => Console.InputEncoding;
            set
            {
                try { Console.InputEncoding = value; }
                catch (IOException) { }
            }
        }
    }

    extension(TextBox box)
    {
        // net48 has no placeholder: Windows shows it as the edit control's cue banner.
        public string PlaceholderText
        {
            // Always empty, even after a value has been set.
            get => "";
            // The value is only applied when the handle is created, so a set after that has no
            // effect until the handle is made again, and each set adds another handler.
            set => box.HandleCreated += (_, _) =>
            {
                // If user32 or the call cannot be found, the box simply shows no placeholder.
                try { SendMessage(box.Handle, 0x1501, (IntPtr)1, value); }
                catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
            };
        }
    }

    public static bool WaitForExit(this Process process, TimeSpan timeout) =>
        process.WaitForExit((int)timeout.TotalMilliseconds);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, string lParam);
}
