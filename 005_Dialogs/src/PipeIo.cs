using System;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;

/// <summary>
/// Pipe reads and writes bounded by an absolute deadline (an Environment.TickCount value), so one
/// deadline can cover every step of a request.
/// </summary>
internal static class PipeIo
{
    internal enum PipeIoResult
    {
        Success,
        TimedOut,
        Closed
    }

    /// <summary>
    /// One read of at most count bytes. A read of 0 bytes or a broken pipe is Closed; a read still
    /// pending at the deadline is TimedOut.
    /// </summary>
    public static PipeIoResult TryReadPipeBytes(PipeStream pipe, byte[] buffer, int count, int deadlineTick, out int bytesRead)
    {
        bytesRead = 0;
        int remaining = unchecked(deadlineTick - Environment.TickCount);
        if (remaining <= 0)
        {
            return PipeIoResult.TimedOut;
        }

        Task<int> read = pipe.ReadAsync(buffer, 0, count);
        if (!((IAsyncResult)read).AsyncWaitHandle.WaitOne(remaining))
        {
            return PipeIoResult.TimedOut;
        }

        try
        {
            bytesRead = read.GetAwaiter().GetResult();
        }
        catch (IOException)
        {
            return PipeIoResult.Closed;
        }

        return bytesRead == 0 ? PipeIoResult.Closed : PipeIoResult.Success;
    }

    /// <summary>
    /// Writes count bytes. False when the write has not finished by the deadline; pipe errors are
    /// thrown to the caller.
    /// </summary>
    public static bool WritePipeBytes(PipeStream pipe, byte[] buffer, int count, int deadlineTick)
    {
        int remaining = unchecked(deadlineTick - Environment.TickCount);
        if (remaining <= 0)
        {
            return false;
        }

        Task write = pipe.WriteAsync(buffer, 0, count);
        if (!((IAsyncResult)write).AsyncWaitHandle.WaitOne(remaining))
        {
            return false;
        }

        write.GetAwaiter().GetResult();
        return true;
    }
}
