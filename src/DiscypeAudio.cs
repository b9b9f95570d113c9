/*
 * Captures the audio played by one process tree (include mode), or by everything except one
 * process tree (exclude mode), through WASAPI process loopback, and streams it to stdout as raw 48
 * kHz stereo 16-bit PCM. Main resolves a target PID from the arguments and starts a thread that
 * exits the program when stdin closes. It then activates an IAudioClient asynchronously, with
 * CompletionHandler passing the result back across threads. Finally it initializes the client with
 * an event callback and copies each captured packet to stdout until the pipe closes or an error
 * occurs. Status and errors go to stderr, and each failure kind has its own exit code.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace DiscypeAudio
{
    /// <summary>
    /// COM interop binds methods by declaration order, not by name, so the members of these
    /// interfaces must stay in vtable order even where a method is unused.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317")]
    interface IAudioCaptureClient
    {
        /// <summary>
        /// This is the only method that returns its HRESULT as an int; every other method here
        /// throws a COMException on a failing HRESULT.
        /// </summary>
        [PreserveSig]
        int GetBuffer(out IntPtr data, out uint numFramesToRead, out uint flags,
                      out ulong devicePosition, out ulong qpcPosition);
        void ReleaseBuffer(uint numFramesRead);
        void GetNextPacketSize(out uint numFramesInNextPacket);
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("1CB9AD4C-DBFA-4C32-B178-C2F568A703B2")]
    interface IAudioClient
    {
        void Initialize(int shareMode, uint streamFlags, long bufferDuration, long periodicity,
                        IntPtr format, IntPtr audioSessionGuid);
        void GetBufferSize(out uint numBufferFrames);
        void GetStreamLatency(out long latency);
        void GetCurrentPadding(out uint numPaddingFrames);
        void IsFormatSupported(int shareMode, IntPtr format, out IntPtr closestMatch);
        void GetMixFormat(out IntPtr deviceFormat);
        void GetDevicePeriod(out long defaultPeriod, out long minimumPeriod);
        void Start();
        void Stop();
        void Reset();
        void SetEventHandle(IntPtr eventHandle);
        void GetService([MarshalAs(UnmanagedType.LPStruct)] Guid riid,
                        [MarshalAs(UnmanagedType.IUnknown)] out object service);
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D")]
    interface IActivateAudioInterfaceAsyncOperation
    {
        void GetActivateResult(out int activateResult,
                               [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("41D949AB-9862-444A-80F6-C261334DA5EB")]
    interface IActivateAudioInterfaceCompletionHandler
    {
        void ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation);
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90")]
    interface IAgileObject
    {
    }

    /// <summary>
    /// Raw bytes of the process-loopback activation parameters, passed to the activation call as
    /// the blob inside a PROPVARIANT.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct AudioClientActivationParams
    {
        public int ActivationType;
        public uint TargetProcessId;
        public int ProcessLoopbackMode;
    }

    /// <summary>
    /// Mirrors a PROPVARIANT holding a blob: a type tag, three reserved words, then the byte count
    /// and the data pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct PropVariantBlob
    {
        public ushort vt;
        public ushort wReserved1, wReserved2, wReserved3;
        public uint cbSize;
        public IntPtr pBlobData;
    }

    /// <summary>
    /// Pack = 2 keeps this at the native 18-byte WAVEFORMATEX layout instead of padding it to 20
    /// bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    struct WaveFormatEx
    {
        public ushort wFormatTag;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
        public ushort cbSize;
    }

    /// <summary>
    /// Receives the asynchronous activation result, possibly on another thread; implementing
    /// IAgileObject marks it callable from any apartment.
    /// </summary>
    class CompletionHandler : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        public readonly ManualResetEvent Done = new ManualResetEvent(false);
        /// <summary>
        /// HRESULT of the activation, 0 on success.
        /// </summary>
        public int Result;
        public object Client;

        public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation op)
        {
            try
            {
                // If this throws, the exception is turned into an HRESULT so Done is still set and
                // Main does not wait until its timeout.
                op.GetActivateResult(out Result, out Client);
            }
            catch (Exception e) { Result = Marshal.GetHRForException(e); }
            Done.Set();
        }
    }

    static class Program
    {
        const string VIRTUAL_AUDIO_DEVICE_PROCESS_LOOPBACK = "VAD\\Process_Loopback";
        const uint AUDCLNT_STREAMFLAGS_LOOPBACK = 0x00020000;
        const uint AUDCLNT_STREAMFLAGS_EVENTCALLBACK = 0x00040000;
        const uint AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM = 0x80000000;
        const uint AUDCLNT_STREAMFLAGS_SRC_DEFAULT_QUALITY = 0x08000000;
        const uint AUDCLNT_BUFFERFLAGS_SILENT = 0x2;
        const int SAMPLE_RATE = 48000, CHANNELS = 2, BYTES_PER_FRAME = 4;

        [DllImport("Mmdevapi.dll", EntryPoint = "ActivateAudioInterfaceAsync",
                   ExactSpelling = true, PreserveSig = false)]
        static extern void ActivateAudioInterfaceAsync(
            [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
            [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
            IntPtr activationParams,
            IActivateAudioInterfaceCompletionHandler completionHandler,
            out IActivateAudioInterfaceAsyncOperation activationOperation);

        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr CreateEvent(IntPtr attrs, bool manualReset, bool initialState, string name);

        [DllImport("kernel32.dll")]
        static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

        /// <summary>
        /// Writes the error message to stderr and returns the code, so callers can write return
        /// Fail(...) to leave Main with that exit code.
        /// </summary>
        static int Fail(string msg, int code)
        {
            Console.Error.WriteLine("ERROR " + msg);
            Console.Error.Flush();
            return code;
        }

        [MTAThread]
        static int Main(string[] args)
        {
            if (args.Length < 2)
                return Fail("uso: --include-hwnd <hwnd> | --include-pid <pid> | --exclude-pid <pid>", 2);

            uint pid = 0;
            int mode;
            try
            {
                switch (args[0])
                {
                    case "--include-hwnd":
                        // The handle is parsed as a decimal number; if no window has that handle,
                        // pid stays 0 and Main exits with code 3.
                        GetWindowThreadProcessId(new IntPtr(long.Parse(args[1])), out pid);
                        mode = 0; break;
                    // Mode 0 captures the target process and its children; mode 1 captures
                    // everything except that tree.
                    case "--include-pid": pid = uint.Parse(args[1]); mode = 0; break;
                    case "--exclude-pid": pid = uint.Parse(args[1]); mode = 1; break;
                    default: return Fail("argumento desconhecido: " + args[0], 2);
                }
            }
            catch (Exception e) { return Fail("argumento inválido: " + e.Message, 2); }
            if (pid == 0) return Fail("processo da janela não encontrado", 3);

            // shutdown quando stdin fecha (o app encerrou)
            var stdin = new Thread(() =>
            {
                // Blocks until the parent closes stdin (Read returns -1) or the read fails, then
                // ends the whole process, even if the capture loop is blocked.
                try { while (Console.In.Read() != -1) { } }
                catch { }
                Environment.Exit(0);
            }) { IsBackground = true };
            stdin.Start();

            IntPtr actPtr = IntPtr.Zero, propPtr = IntPtr.Zero, wfxPtr = IntPtr.Zero;
            try
            {
                var act = new AudioClientActivationParams
                {
                    ActivationType = 1, // AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK
                    TargetProcessId = pid,
                    ProcessLoopbackMode = mode
                };
                // This memory holds the blob data that propPtr points to, so it stays allocated
                // until the finally block.
                actPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(AudioClientActivationParams)));
                Marshal.StructureToPtr(act, actPtr, false);

                var prop = new PropVariantBlob
                {
                    vt = 65, // VT_BLOB
                    cbSize = (uint)Marshal.SizeOf(typeof(AudioClientActivationParams)),
                    pBlobData = actPtr
                };
                propPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(PropVariantBlob)));
                Marshal.StructureToPtr(prop, propPtr, false);

                var handler = new CompletionHandler();
                // Completion is signalled through handler.Done; the returned operation object is
                // not used further.
                ActivateAudioInterfaceAsync(VIRTUAL_AUDIO_DEVICE_PROCESS_LOOPBACK,
                    typeof(IAudioClient).GUID, propPtr, handler, out IActivateAudioInterfaceAsyncOperation op);

                // Waits at most 5 s for the callback; a timeout gives exit code 4.
                if (!handler.Done.WaitOne(5000))
                    return Fail("tempo esgotado ativando a captura", 4);
                if (handler.Result != 0 || handler.Client == null)
                    return Fail("falha ao ativar captura (0x" + handler.Result.ToString("X8") +
                                ") — requer Windows 10 2004 ou mais novo", 5);

                var client = (IAudioClient)handler.Client;
                // 2 channels × 16 bits = 4 bytes per frame; at 48000 frames/s that is 192000 bytes
                // per second.
                var wfx = new WaveFormatEx
                {
                    wFormatTag = 1,                          // PCM
                    nChannels = CHANNELS,
                    nSamplesPerSec = SAMPLE_RATE,
                    wBitsPerSample = 16,
                    nBlockAlign = BYTES_PER_FRAME,
                    nAvgBytesPerSec = SAMPLE_RATE * BYTES_PER_FRAME,
                    cbSize = 0
                };
                wfxPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WaveFormatEx)));
                Marshal.StructureToPtr(wfx, wfxPtr, false);

                // Shared mode with a 200000 × 100 ns = 20 ms buffer; AUTOCONVERTPCM lets the
                // engine convert to the requested format instead of requiring the mix format.
                client.Initialize(0, // AUDCLNT_SHAREMODE_SHARED
                    AUDCLNT_STREAMFLAGS_LOOPBACK | AUDCLNT_STREAMFLAGS_EVENTCALLBACK |
                    AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM | AUDCLNT_STREAMFLAGS_SRC_DEFAULT_QUALITY,
                    200000, 0, wfxPtr, IntPtr.Zero);

                // An auto-reset event, created unsignalled, which the engine signals when a buffer
                // of audio is ready.
                var evt = CreateEvent(IntPtr.Zero, false, false, null);
                client.SetEventHandle(evt);
                client.GetService(typeof(IAudioCaptureClient).GUID, out object capObj);
                var capture = (IAudioCaptureClient)capObj;

                var stdout = Console.OpenStandardOutput();
                byte[] buf = new byte[SAMPLE_RATE * BYTES_PER_FRAME]; // 1s scratch, cresce se precisar
                client.Start();
                // The READY line on stderr tells the parent that capture has started; stdout
                // carries only PCM bytes.
                Console.Error.WriteLine("READY pid=" + pid + " mode=" + (mode == 0 ? "include" : "exclude"));
                Console.Error.Flush();

                while (true)
                {
                    // The 100 ms timeout and the ignored return value mean the packet queue is
                    // polled at least every 100 ms even if no event arrives.
                    WaitForSingleObject(evt, 100);

                    capture.GetNextPacketSize(out uint packetFrames);
                    // Drains every queued packet before waiting again; GetNextPacketSize returns 0
                    // when none remain.
                    while (packetFrames > 0)
                    {
                        IntPtr data;
                        uint frames, flags;
                        ulong dev, qpc;
                        int hr = capture.GetBuffer(out data, out frames, out flags, out dev, out qpc);
                        if (hr < 0) return Fail("GetBuffer 0x" + hr.ToString("X8"), 6);

                        // For example, a 480-frame (10 ms) packet gives 1920 bytes, well within
                        // the initial 192000-byte buffer, which is replaced only when a packet
                        // exceeds it.
                        int bytes = (int)frames * BYTES_PER_FRAME;
                        if (bytes > buf.Length) buf = new byte[bytes];
                        // When the engine marks a packet silent, its data is not copied; zeros of
                        // the same length are sent instead, keeping the stream's timing intact.
                        if ((flags & AUDCLNT_BUFFERFLAGS_SILENT) != 0)
                            Array.Clear(buf, 0, bytes);
                        else
                            Marshal.Copy(data, buf, 0, bytes);

                        // The packet is released as soon as its data is copied into buf, before
                        // the slower write to stdout.
                        capture.ReleaseBuffer(frames);

                        try { stdout.Write(buf, 0, bytes); }
                        catch (IOException) { return 0; } // pipe fechado
                        capture.GetNextPacketSize(out packetFrames);
                    }
                    stdout.Flush();
                }
            }
            catch (Exception e)
            {
                // Any COM or interop failure not handled above ends with exit code 1 and the
                // exception type on stderr.
                return Fail(e.GetType().Name + ": " + e.Message, 1);
            }
            finally
            {
                // These frees run on every return from the try block, including the early Fail
                // returns.
                if (actPtr != IntPtr.Zero) Marshal.FreeHGlobal(actPtr);
                if (propPtr != IntPtr.Zero) Marshal.FreeHGlobal(propPtr);
                if (wfxPtr != IntPtr.Zero) Marshal.FreeHGlobal(wfxPtr);
            }
        }
    }
}
