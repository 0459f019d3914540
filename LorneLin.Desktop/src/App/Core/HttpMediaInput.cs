/*
 * Adapts an HttpMediaConnection to the MediaInput callbacks that LibVLCSharp uses. LibVLC calls
 * these members synchronously, so the connection's async read and seek calls are blocked on. Reads
 * pass through one reused 64 KiB managed buffer and are then copied into LibVLC's native buffer. A
 * read error is kept in Failure and reported to LibVLC as -1. HasRead lets callers tell whether
 * any data arrived before a failure.
 */
using System;
using System.Buffers.Binary;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Threading;
using LibVLCSharp.Shared;
using LorneLin.Core;

namespace App.Core;

sealed class HttpMediaInput : MediaInput
{
    readonly HttpMediaConnection source;
    bool closed;
    Exception? failure;
    int hasRead;
    readonly byte[] chunk = new byte[65536];

    public HttpMediaInput(HttpMediaConnection source)
    {
        this.source = source;
        CanSeek = source.CanSeek;
    }

    public Exception? Failure => Volatile.Read(ref failure);
    public bool HasRead => Volatile.Read(ref hasRead) != 0;

    public override bool Open(out ulong size)
    {
        // An unknown length becomes -1, which casts to ulong.MaxValue. For example, a null Length
        // yields 18446744073709551615 rather than zero.
        size = (ulong)(source.Length ?? -1);
        return !closed;
    }

    public override int Read(IntPtr buffer, uint length)
    {
        try
        {
            // A request larger than 65536 bytes is cut to the chunk size, so LibVLC simply gets a
            // shorter read.
            int read = source.ReadAsync(chunk.AsMemory(0, (int)Math.Min(length, (uint)chunk.Length))).AsTask().GetAwaiter().GetResult();
            if (read > 0)
            {
                if (hasRead == 0)
                    Volatile.Write(ref hasRead, 1);
                Marshal.Copy(chunk, 0, buffer, read);
            }
            return read;
        }
        catch (Exception exception)
        {
            // The exception is stored instead of thrown because it cannot cross back into the
            // native caller.
            Volatile.Write(ref failure, exception);
            return -1;
        }
    }

    public override bool Seek(ulong offset)
    {
        // Offsets above long.MaxValue cannot be passed to SeekAsync, so they are refused instead
        // of wrapping to a negative value.
        if (offset > long.MaxValue || !CanSeek)
            return false;
        try { source.SeekAsync((long)offset).GetAwaiter().GetResult(); return true; }
        catch (Exception) { return false; }
    }

    public override void Close()
    {
        closed = true;
        source.CloseBody();
    }

    public void CancelRead() => source.Cancel();
    protected override void Dispose(bool disposing)
    {
        if (disposing)
            source.Dispose();
        base.Dispose(disposing);
    }
}
