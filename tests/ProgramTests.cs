/*
 * Runs the built DiscypeAudio executable under mono as a child process, with LD_LIBRARY_PATH set
 * to the repository's stubs folder and AUDIO_STUB_DIR naming a temporary folder of per-pid PCM
 * files. Each test then checks the first stderr line, the PCM samples read from stdout, and the
 * exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

namespace DiscypeAudio.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Climbs four directories from the test output folder to reach the repository root, which
        /// both the executable path and the stubs folder are built from.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

        // Starts the exe under mono as a host does, with its three streams on pipes.
        static Process Start(string audioDir, params string[] args)
        {
            var psi = new ProcessStartInfo("mono")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            psi.ArgumentList.Add(Path.Combine(Root, "src/bin/Debug/net48/DiscypeAudio.exe"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            psi.Environment["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs");
            // Removing the variable keeps a value inherited from the test runner from reaching the
            // child; the inactive case in AudioFailuresEndWithTheirCode depends on it being
            // absent.
            if (audioDir == null) psi.Environment.Remove("AUDIO_STUB_DIR");
            else psi.Environment["AUDIO_STUB_DIR"] = audioDir;
            return Process.Start(psi);
        }

        /// <summary>
        /// Each source becomes a file named after its pid, such as 100.pcm, holding the raw 16-bit
        /// samples in native byte order.
        /// </summary>
        static string AudioDir(params (int pid, short[] samples)[] sources)
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            foreach (var (pid, samples) in sources)
                File.WriteAllBytes(Path.Combine(dir, pid + ".pcm"), MemoryMarshal.AsBytes<short>(samples).ToArray());
            return dir;
        }

        static short[] Samples(int count, int from) => Enumerable.Range(from, count).Select(i => (short)i).ToArray();

        /// <summary>
        /// Reads exactly samples*2 bytes; ReadExactly blocks until they arrive and throws if stdout
        /// ends first.
        /// </summary>
        static short[] Read(Process p, int samples)
        {
            var bytes = new byte[samples * 2];
            p.StandardOutput.BaseStream.ReadExactly(bytes);
            return MemoryMarshal.Cast<byte, short>(bytes).ToArray();
        }

        /// <summary>
        /// Usage, unknown-flag and unparsable-value errors exit with 2, and an unmatched pid such
        /// as 0 exits with 3; the invalid-argument row uses a message prefix because the line
        /// continues after the colon.
        /// </summary>
        [Theory]
        [InlineData(new string[0], 2, "ERROR uso: --include-hwnd <hwnd> | --include-pid <pid> | --exclude-pid <pid>")]
        [InlineData(new[] { "--foo", "1" }, 2, "ERROR argumento desconhecido: --foo")]
        [InlineData(new[] { "--exclude-pid", "x" }, 2, "ERROR argumento inválido: ")]
        [InlineData(new[] { "--include-pid", "0" }, 3, "ERROR processo da janela não encontrado")]
        public void BadArgumentsEndWithTheirCode(string[] args, int code, string error)
        {
            using var p = Start(null, args);
            Assert.StartsWith(error, p.StandardError.ReadLine());
            Assert.True(p.WaitForExit(10000));
            Assert.Equal(code, p.ExitCode);
        }

        [Fact]
        public void IncludePidWritesThatProcessAudioThenZeros()
        {
            using var p = Start(AudioDir((100, Samples(1500, 1)), (200, Samples(960, -960))), "--include-pid", "100");
            Assert.Equal("READY pid=100 mode=include", p.StandardError.ReadLine());
            // Pid 100 supplies 1500 samples and 1920 are read, so the last 420 must be zeros.
            Assert.Equal(Samples(1500, 1).Concat(new short[420]), Read(p, 1920));
            p.Kill();
        }

        [Fact]
        public void IncludeHwndCapturesTheWindowsProcess()
        {
            string dir = AudioDir((100, Samples(960, 1)), (200, Samples(960, -960)));
            // The windows file maps hwnd 77 to pid 200, so that capture reports pid 200, while
            // hwnd 78 has no entry and exits with 3.
            File.WriteAllText(Path.Combine(dir, "windows"), "77 200\n");
            using var p = Start(dir, "--include-hwnd", "77");
            Assert.Equal("READY pid=200 mode=include", p.StandardError.ReadLine());
            Assert.Equal(Samples(960, -960), Read(p, 960));
            p.Kill();
            using var unknown = Start(dir, "--include-hwnd", "78");
            Assert.True(unknown.WaitForExit(10000));
            Assert.Equal(3, unknown.ExitCode);
        }

        [Fact]
        public void ExcludePidMixesTheOthersClamped()
        {
            using var p = Start(AudioDir((100, Samples(960, 5000)), (200, new short[] { 30000, -30000, 1 }),
                                         (300, new short[] { 3000, -3000, 2, 4 })), "--exclude-pid", "100");
            Assert.Equal("READY pid=100 mode=exclude", p.StandardError.ReadLine());
            // Pid 100 is left out. 30000+3000 clamps to 32767, -30000-3000 clamps to -32768, 1+2
            // gives 3, and 4 has no partner, followed by 956 zeros to fill 960.
            Assert.Equal(new short[] { 32767, -32768, 3, 4 }.Concat(new short[956]), Read(p, 960));
            p.Kill();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ClosingStdinOrStdoutEndsWithZero(bool stdout)
        {
            using var p = Start(AudioDir((100, Samples(960, 1))), "--include-pid", "100");
            Assert.StartsWith("READY", p.StandardError.ReadLine());
            // Either pipe closing alone must end the process cleanly with exit code 0.
            if (stdout) p.StandardOutput.BaseStream.Close();
            else p.StandardInput.Close();
            Assert.True(p.WaitForExit(10000));
            Assert.Equal(0, p.ExitCode);
        }

        [Fact]
        public void AudioFailuresEndWithTheirCode()
        {
            using var inactive = Start(null, "--include-pid", "100");
            Assert.StartsWith("ERROR falha ao ativar captura (0x", inactive.StandardError.ReadLine());
            Assert.True(inactive.WaitForExit(10000));
            Assert.Equal(5, inactive.ExitCode);

            string dir = AudioDir((100, Samples(960, 1)));
            using var removed = Start(dir, "--include-pid", "100");
            Assert.StartsWith("READY", removed.StandardError.ReadLine());
            // Deleting the folder after READY makes the next buffer fetch fail, which is reported
            // on stderr and gives exit code 6.
            Directory.Delete(dir, true);
            Assert.Equal("ERROR GetBuffer 0x88890004", removed.StandardError.ReadLine());
            Assert.True(removed.WaitForExit(10000));
            Assert.Equal(6, removed.ExitCode);
        }
    }
}
