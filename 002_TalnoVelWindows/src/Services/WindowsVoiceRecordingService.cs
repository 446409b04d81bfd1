/*
 * Records 16-bit mono 48 kHz audio from a Windows microphone through the winmm waveIn API into a
 * WAV file. Capture runs on a thread-pool task started by StartAsync and tracked in the current
 * session under the gate lock. That task queues four native buffers, drains them in ring order
 * into the writer, and raises meter, elapsed and clipping events from the capture thread.
 * StopAsync and DisposeAsync signal the session's Stop event and await the same task, which yields
 * the saved path, or null when no audio was written.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace TalnoVel.Windows.Services;

public sealed class WindowsVoiceRecordingService : IAsyncDisposable
{
    /// <summary>
    /// Guards current and disposed; the counters below are read lock-free by the properties through
    /// Interlocked and Volatile.
    /// </summary>
    private readonly object gate = new();
    private RecordingSession? current;
    private bool disposed;
    /// <summary>
    /// Written only by the capture thread; Elapsed reads it atomically so a 64-bit value is never
    /// torn.
    /// </summary>
    private long elapsedTicks;
    private int clipping;

    public bool IsRecording { get { lock (gate) return current is not null; } }
    public TimeSpan Elapsed => TimeSpan.FromTicks(Interlocked.Read(ref elapsedTicks));
    public bool IsClipping => Volatile.Read(ref clipping) != 0;
    public event Action<double>? MeterChanged;
    public event Action<TimeSpan>? ElapsedChanged;
    public event Action<bool>? ClippingChanged;
    public event Action<string>? Error;
    public event Action<VoiceRecordingResult>? RecordingStopped;

    // Enumerating the default microphone opens and closes the operating
    // system capture device briefly. Do it only when the user asks for the
    // list, so DI can create this service during application startup without
    // waking up an unrelated privacy-sensitive device.
    public IReadOnlyList<RecordingInputDevice> GetDevices()
    {
        if (!OperatingSystem.IsWindows()) return Array.Empty<RecordingInputDevice>();
        var result = new List<RecordingInputDevice>();
        uint count = Native.waveInGetNumDevs();
        // The synthetic "default" entry is offered only when at least one device exists;
        // StartAsync maps it to uint.MaxValue.
        if (count > 0) result.Add(new("default", "System microphone"));
        // Devices whose capability query fails are skipped, so listed ids can have gaps, e.g. "0"
        // and "2".
        for (uint index = 0; index < count; index++)
            if (Native.waveInGetDevCapsW(index, out var caps, (uint)Marshal.SizeOf<Native.DeviceCaps>()) == 0)
                result.Add(new(index.ToString(CultureInfo.InvariantCulture), caps.Name));
        return result;
    }

    // Capture itself deliberately does not require that enumeration to have
    // succeeded. A genuinely unknown device id still fails — in the waveInOpen
    // below, with the real reason — before any files are written.
    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "The session's ManualResetEvent is disposed in the capture thread's finally block after use.")]
    public async Task StartAsync(string deviceId, string outputDirectory,
        CancellationToken cancellationToken = default,
        VoiceRecordingDestination destination = VoiceRecordingDestination.SpeechSource)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Microphone recording requires Windows.");
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(outputDirectory)) throw new ArgumentException("Choose a recording folder.", nameof(outputDirectory));
        var directory = Path.GetFullPath(outputDirectory);
        // uint.MaxValue, the waveIn wave-mapper id, is used for a blank or "default" id;
        // NumberStyles.None accepts digits only, so "-1" or " 3" is rejected.
        uint device = uint.MaxValue;
        if (!string.IsNullOrWhiteSpace(deviceId) && deviceId != "default" && !uint.TryParse(deviceId, NumberStyles.None, CultureInfo.InvariantCulture, out device))
            throw new ArgumentException("Select a microphone from the device list.", nameof(deviceId));
        RecordingSession session;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (current is not null) throw new InvalidOperationException("Recording is already active.");
            session = new(destination);
            current = session;
            Interlocked.Exchange(ref elapsedTicks, 0);
            Volatile.Write(ref clipping, 0);
            // The task is assigned while the lock is held, so a StopAsync racing this call always
            // gets the real capture task rather than the placeholder.
            session.Task = Task.Run(() => Capture(session, device, directory, cancellationToken));
        }
        // Returns once waveInStart has succeeded, or rethrows the startup failure that Capture put
        // on Started.
        await session.Started.Task.ConfigureAwait(false);
    }

    public Task<string?> StopAsync()
    {
        lock (gate)
        {
            // Returns null when nothing is recording; otherwise the caller awaits the capture task
            // and gets the file path, or null if no audio was kept.
            if (current is not { } session) return Task.FromResult<string?>(null);
            session.Stop.Set();
            return session.Task;
        }
    }

    public async ValueTask DisposeAsync()
    {
        Task<string?> task;
        // Only the first call waits for an active capture to finish; later calls return at once.
        lock (gate) { if (disposed) return; disposed = true; task = current?.Task ?? Task.FromResult<string?>(null); current?.Stop.Set(); }
        await task.ConfigureAwait(false);
    }

    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "stopHandle is disposed by the Finally block on every path; the native buffers list is disposed in the Finally block too, not before.")]
    [SuppressMessage("Reliability", "CA1031:Do not catch general exception types", Justification = "The capture loop is the single boundary: every exit path reports a single human message into Error, and Finally always releases the native microphone.")]
    private string? Capture(RecordingSession session, uint device, string outputDirectory, CancellationToken cancellationToken)
    {
        IntPtr handle = IntPtr.Zero;
        // waveInOpen is given this event, so the driver signals it whenever a queued buffer is
        // filled.
        var stopHandle = new AutoResetEvent(false);
        using var registration = cancellationToken.Register(() => session.Stop.Set());
        var buffers = new List<NativeBuffer>();
        VoiceRecordingWavWriter? writer = null;
        string? path = null, result = null, error = null;
        int next = 0;
        // session.Started must always be completed (TrySetResult / TrySetException /
        // TrySetCanceled below), because StartAsync awaits it — an abort path that
        // returns early without completing it hangs the caller forever.
        bool captureStarted = false;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            Directory.CreateDirectory(outputDirectory);
            // PCM at 48000 samples/s × 2 bytes × 1 channel = 96000 bytes/s, matching
            // AverageBytesPerSecond and BlockAlign.
            var format = new Native.WaveFormat { FormatTag = 1, Channels = 1, SamplesPerSecond = 48000, AverageBytesPerSecond = 96000, BlockAlign = 2, BitsPerSample = 16 };
            Check(Native.waveInOpen(out handle, device, ref format, stopHandle.SafeWaitHandle.DangerousGetHandle(), UIntPtr.Zero, Native.CallbackEvent), "open microphone");
            // Each 9600-byte buffer holds 9600 / 96000 = 0.1 s, so four buffers keep about 400 ms
            // queued with the driver.
            for (int i = 0; i < 4; i++) { var buffer = new NativeBuffer(9600); buffers.Add(buffer); Check(Native.waveInPrepareHeader(handle, buffer.Header, Native.HeaderSize), "prepare microphone buffer"); buffer.Prepared = true; Check(Native.waveInAddBuffer(handle, buffer.Header, Native.HeaderSize), "queue microphone buffer"); }
            cancellationToken.ThrowIfCancellationRequested();
            // A stop requested before the device starts throws here; the catch then faults
            // Started, so StartAsync sees an OperationCanceledException.
            if (session.Stop.WaitOne(0)) throw new OperationCanceledException("Recording was stopped before it started.");
            path = Path.Combine(outputDirectory, $"Recording-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.wav");
            writer = new VoiceRecordingWavWriter(path);
            // The input device is open and queued; only once it has started is a
            // recording actually in progress.
            Check(Native.waveInStart(handle), "start microphone");
            captureStarted = true;
            session.Started.TrySetResult();
            var silence = Stopwatch.StartNew();
            var wait = new WaitHandle[] { session.Stop, stopHandle };
            // Ends on a stop request or when the writer reports its size limit.
            while (!session.Stop.WaitOne(0) && !writer.AtLimit)
            {
                // The 250 ms timeout keeps the loop, and the silence check below, running even if
                // the driver never signals.
                WaitHandle.WaitAny(wait, 250);
                // Buffers are requeued only while no stop is pending; any captured bytes reset the
                // silence timer.
                if (DrainCompleted(!session.Stop.WaitOne(0)) > 0) silence.Restart();
                // The finally block still keeps the file when it has data, so audio captured
                // before the stall is saved.
                if (silence.Elapsed > TimeSpan.FromSeconds(10)) throw new IOException("The microphone stopped sending audio. Check the input device and Windows microphone privacy settings. The recorded part was kept.");
            }
        }
        catch (Exception exception)
        {
            // Cancellation and stop requests end recording without an error message.
            if (exception is not OperationCanceledException) error = exception.Message;
            if (!captureStarted) session.Started.TrySetException(exception);
        }
        finally
        {
            if (handle != IntPtr.Zero)
            {
                // waveInReset hands every buffer still queued back marked done, so the drain below
                // can write the final partial buffers.
                Native.waveInStop(handle);
                uint releaseResult = Native.waveInReset(handle);
                if (releaseResult != 0 && error is null) error = NativeError(releaseResult, "release microphone buffers");
                try { if (writer is not null) DrainCompleted(false); }
                catch (Exception ex) { error ??= ex.Message; }
                foreach (var buffer in buffers)
                {
                    if (!buffer.Prepared) { buffer.Dispose(); continue; }
                    uint unprepareResult = Native.waveInUnprepareHeader(handle, buffer.Header, Native.HeaderSize);
                    // Retries up to 20 times with a 25 ms sleep, about 500 ms in total, while the
                    // driver still owns the buffer.
                    for (int attempt = 0; unprepareResult == Native.StillPlaying && attempt < 20; attempt++) { Native.waveInReset(handle); Thread.Sleep(25); unprepareResult = Native.waveInUnprepareHeader(handle, buffer.Header, Native.HeaderSize); }
                    // A buffer that could not be unprepared is not freed, because the driver may
                    // still write into it.
                    if (unprepareResult == 0) buffer.Dispose(); else if (error is null) error = NativeError(unprepareResult, "release microphone buffer");
                }
                uint closeResult = Native.waveInClose(handle);
                if (closeResult != 0)
                {
                    if (error is null) error = NativeError(closeResult, "close microphone");
                    // A failed close can still leave the driver signalling this event;
                    // keep the tiny wait-event object alive until process shutdown
                    // rather than risk a native use-after-free.
                    GCHandle.Alloc(stopHandle);
                }
                else stopHandle.Dispose();
            }
            else { foreach (var buffer in buffers) buffer.Dispose(); stopHandle.Dispose(); }
            // An empty recording file is deleted, so only files with audio data are returned.
            try { if (writer is not null) { writer.Dispose(); if (writer.DataLength > 0) result = path; else if (path is not null) File.Delete(path); } }
            catch (Exception exception) { error ??= "Could not finalize the recording: " + exception.Message; }
            // The current session is cleared only if it is still this one.
            lock (gate) if (ReferenceEquals(current, session)) current = null;
            Notify(MeterChanged, 0); Volatile.Write(ref clipping, 0); Notify(ClippingChanged, false);
            if (error is not null) Notify(Error, error);
            Notify(RecordingStopped, new VoiceRecordingResult(result, session.Destination));
            // Does nothing if Started was already completed, but guarantees that StartAsync cannot
            // wait forever on any exit path.
            session.Started.TrySetCanceled();
            registration.Dispose(); session.Stop.Dispose();
        }
        return result;

        // Walks the ring from next and stops at the first buffer not marked done, so audio is
        // appended in queue order. For example, with next = 2 and buffers 2 and 3 done but 0 not,
        // it writes 2 then 3 and leaves next = 0.
        int DrainCompleted(bool requeue)
        {
            if (writer is null || buffers.Count == 0) return 0;
            int captured = 0;
            for (int count = 0; count < buffers.Count; count++)
            {
                var buffer = buffers[next];
                var header = Marshal.PtrToStructure<Native.WaveHeader>(buffer.Header);
                if ((header.Flags & Native.HeaderDone) == 0) break;
                // BytesRecorded is capped at the buffer capacity before copying, so a bad driver
                // value cannot overrun the managed array.
                int length = checked((int)Math.Min(header.BytesRecorded, (uint)buffer.Capacity));
                if (length > 0 && !writer.AtLimit)
                {
                    Marshal.Copy(buffer.Data, buffer.Managed, 0, length);
                    var meter = writer.Append(buffer.Managed.AsSpan(0, length));
                    Interlocked.Exchange(ref elapsedTicks, writer.Elapsed.Ticks);
                    Volatile.Write(ref clipping, meter.Clipped ? 1 : 0);
                    Notify(MeterChanged, meter.Peak); Notify(ElapsedChanged, writer.Elapsed); Notify(ClippingChanged, meter.Clipped);
                    captured += length;
                }
                // Clearing the done flag and count before writing the header back stops the same
                // data from being read twice on the next pass.
                header.BytesRecorded = 0; header.Flags &= ~Native.HeaderDone;
                Marshal.StructureToPtr(header, buffer.Header, false);
                next = (next + 1) % buffers.Count;
                // Once the writer is at its limit, buffers are not requeued, and the capture loop
                // then exits.
                if (requeue && !writer.AtLimit) Check(Native.waveInAddBuffer(handle, buffer.Header, Native.HeaderSize), "continue microphone recording");
            }
            return captured;
        }
    }

    /// <summary>
    /// Invokes each subscriber separately and ignores its exceptions, so one failing handler cannot
    /// break capture or cleanup. Handlers run on the capture thread.
    /// </summary>
    private static void Notify<T>(Action<T>? handlers, T value)
    {
        if (handlers is null) return;
        foreach (var handler in handlers.GetInvocationList())
        { try { ((Action<T>)handler)(value); } catch (Exception) { } }
    }

    private sealed class RecordingSession
    {
        internal readonly VoiceRecordingDestination Destination;
        internal readonly ManualResetEvent Stop;
        internal readonly TaskCompletionSource Started;
        /// <summary>
        /// Holds a completed null task until StartAsync replaces it under the lock.
        /// </summary>
        internal Task<string?> Task;
        /// <summary>
        /// RunContinuationsAsynchronously keeps StartAsync's continuation from running inline on
        /// the capture thread when Started is completed.
        /// </summary>
        public RecordingSession(VoiceRecordingDestination destination) { Destination = destination; Stop = new(false); Started = new(TaskCreationOptions.RunContinuationsAsynchronously); Task = System.Threading.Tasks.Task.FromResult<string?>(null); }
    }

    /// <summary>
    /// Pairs an unmanaged data block and WaveHeader that the driver fills with a managed copy
    /// target of the same size.
    /// </summary>
    private sealed class NativeBuffer : IDisposable
    {
        internal readonly IntPtr Header, Data;
        internal readonly byte[] Managed;
        internal bool Prepared;
        internal int Capacity => Managed.Length;
        /// <summary>
        /// The header points at Data with its full length; if allocating the header fails, Data is
        /// freed before rethrowing.
        /// </summary>
        internal NativeBuffer(int capacity) { Managed = new byte[capacity]; Data = Marshal.AllocHGlobal(capacity); try { Header = Marshal.AllocHGlobal((int)Native.HeaderSize); Marshal.StructureToPtr(new Native.WaveHeader { Data = Data, BufferLength = (uint)capacity }, Header, false); } catch { Marshal.FreeHGlobal(Data); throw; } }
        public void Dispose() { Marshal.FreeHGlobal(Header); Marshal.FreeHGlobal(Data); }
    }

    /// <summary>
    /// Any nonzero waveIn result counts as failure and becomes an IOException carrying the driver's
    /// error text.
    /// </summary>
    private static void Check(uint result, string operation) { if (result != 0) throw new IOException(NativeError(result, operation)); }
    /// <summary>
    /// The StringBuilder capacity of 256 limits how much error text the call can write.
    /// </summary>
    private static string NativeError(uint result, string operation) { var text = new StringBuilder(256); Native.waveInGetErrorTextW(result, text, (uint)text.Capacity); return $"Could not {operation}: {text} ({result}). Check Windows Settings → Privacy & security → Microphone → Let desktop apps access your microphone."; }

    private static class Native
    {
        internal const uint CallbackEvent = 0x00050000, HeaderDone = 1, StillPlaying = 33;

        [DllImport("winmm.dll", ExactSpelling = true)] internal static extern uint waveInGetNumDevs();
        [DllImport("winmm.dll", CharSet = CharSet.Unicode, ExactSpelling = true)] internal static extern uint waveInGetDevCapsW(nuint device, out DeviceCaps caps, uint size);
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] internal struct DeviceCaps { internal ushort Manufacturer, Product; internal uint DriverVersion; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name; internal uint Formats; internal ushort Channels, Reserved; }
        [DllImport("winmm.dll", ExactSpelling = true)] internal static extern uint waveInOpen(out IntPtr handle, uint device, ref WaveFormat format, IntPtr callback, UIntPtr instance, uint flags);
        /// <summary>
        /// Pack = 2 matches the packed WAVEFORMATEX layout; ExtraSize stays zero for plain PCM.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)] internal struct WaveFormat { internal ushort FormatTag; internal ushort Channels; internal uint SamplesPerSecond, AverageBytesPerSecond; internal ushort BlockAlign, BitsPerSample, ExtraSize; }
        [DllImport("winmm.dll", ExactSpelling = true)] internal static extern uint waveInPrepareHeader(IntPtr handle, IntPtr header, uint size);
        [DllImport("winmm.dll", ExactSpelling = true)] internal static extern uint waveInAddBuffer(IntPtr handle, IntPtr header, uint size);
        [DllImport("winmm.dll", ExactSpelling = true)] internal static extern uint waveInStart(IntPtr handle);
        [DllImport("winmm.dll", ExactSpelling = true)] internal static extern uint waveInStop(IntPtr handle);
        [DllImport("winmm.dll", ExactSpelling = true)] internal static extern uint waveInReset(IntPtr handle);
        [DllImport("winmm.dll", ExactSpelling = true)] internal static extern uint waveInUnprepareHeader(IntPtr handle, IntPtr header, uint size);
        [DllImport("winmm.dll", ExactSpelling = true)] internal static extern uint waveInClose(IntPtr handle);
        [DllImport("winmm.dll", CharSet = CharSet.Unicode, ExactSpelling = true)] internal static extern uint waveInGetErrorTextW(uint error, StringBuilder text, uint size);
        /// <summary>
        /// Taken from the marshalled size, so the header length passed to waveIn follows the
        /// process pointer size.
        /// </summary>
        internal static readonly uint HeaderSize = (uint)Marshal.SizeOf<WaveHeader>();
        /// <summary>
        /// Field order follows WAVEHDR; Flags carries the done bit that DrainCompleted checks and
        /// clears.
        /// </summary>
        internal struct WaveHeader { internal IntPtr Data; internal uint BufferLength, BytesRecorded; internal UIntPtr User; internal uint Flags, Loops; internal IntPtr Next; internal UIntPtr Reserved; }
    }
}
