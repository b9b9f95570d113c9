using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DiscypeAudio.Tests
{
    public class ProgramTests
    {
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
            if (audioDir == null) psi.Environment.Remove("AUDIO_STUB_DIR");
            else psi.Environment["AUDIO_STUB_DIR"] = audioDir;
            return Process.Start(psi);
        }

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
    }
}
