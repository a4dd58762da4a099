/*
 * Tests the bootstrapper end to end by splitting the built stub installer into parts, serving them
 * from a local HTTP listener and running a copy of the program under Mono. Run writes the
 * program's config with the server address and the installer's SHA-256, then returns the exit code
 * and the private TMPDIR. The tests check that correct parts yield an installer that runs, and
 * that reordered or missing parts yield exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class BootstrapperTests
{
    /// <summary>
    /// Four levels up from the test output folder, where the src and stubs build outputs are found.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    /// <summary>
    /// These exact bytes are both what gets split and served and what the hash in the config is
    /// taken from.
    /// </summary>
    private static readonly byte[] Setup = File.ReadAllBytes(Path.Combine(Root, "stubs/Setup/bin/Debug/net48/Setup.exe"));

    [Fact]
    public void DownloadsVerifiesAndStartsSetup()
    {
        (int exitCode, string temp) = Run(Split());

        Assert.Equal(0, exitCode);
        // Exactly one matching folder must exist in the test's own TMPDIR.
        string folder = Assert.Single(Directory.GetDirectories(temp, "LanbeBexSetup_*"));
        Assert.Equal(Setup, File.ReadAllBytes(Path.Combine(folder, "Setup.exe")));
        // The installer runs on after the program has exited, so its log is waited for.
        string log = Path.Combine(folder, "Setup.log");
        // Up to 40 waits of 500 ms, so about twenty seconds in all.
        for (int tries = 0; tries < 40 && !File.Exists(log); ++tries)
        {
            Thread.Sleep(500);
        }
        Assert.True(File.Exists(log));
    }

    [Fact]
    public void PartsOutOfOrderFailTheHashAndRemoveTheFolder()
    {
        // Swapping two parts keeps every byte but changes their order, so only the hash can catch
        // it.
        byte[][] parts = Split();
        (parts[1], parts[2]) = (parts[2], parts[1]);
        (int exitCode, string temp) = Run(parts);

        Assert.Equal(1, exitCode);
        Assert.Empty(Directory.GetDirectories(temp, "LanbeBexSetup_*"));
    }

    [Fact]
    public void MissingPartFails()
    {
        byte[][] parts = Split();
        parts[3] = null;

        Assert.Equal(1, Run(parts).ExitCode);
    }

    private static byte[][] Split()
    {
        // The size rounds up, giving at most five parts: 10 bytes give size 2 and five parts, but
        // 11 bytes give size 3 and only four.
        return Setup.Chunk((Setup.Length + 4) / 5).ToArray();
    }

    // Runs a copy of the built program under Mono against a local server holding the given parts,
    // a null part answering 404, and returns its exit code and the TMPDIR it was given.
    private static (int ExitCode, string Temp) Run(byte[][] parts)
    {
        string temp = Directory.CreateTempSubdirectory().FullName;
        string program = Directory.CreateTempSubdirectory().FullName;
        foreach (string file in Directory.GetFiles(Path.Combine(Root, "src/bin/Debug/net48")))
        {
            File.Copy(file, Path.Combine(program, Path.GetFileName(file)));
        }

        // Port 0 lets the system pick a free port, which is released at once for the HttpListener
        // to take.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string baseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The hash goes in as uppercase hex without separators.
        File.WriteAllText(
            Path.Combine(program, "SplitOnlineSetupBootstrapper.exe.config"),
            "<configuration><appSettings><add key=\"BaseUrl\" value=\"" + baseUrl + "\" />"
                + "<add key=\"SetupSha256\" value=\"" + Convert.ToHexString(SHA256.HashData(Setup)) + "\" />"
                + "</appSettings></configuration>"
        );

        Dictionary<string, byte[]> served = new Dictionary<string, byte[]>();
        for (int index = 0; index < parts.Length; ++index)
        {
            if (parts[index] != null)
            {
                // Part paths use a two-digit index, such as /Setup.exe.part00.
                served["/Setup.exe.part" + index.ToString("00")] = parts[index];
            }
        }
        using HttpListener server = new HttpListener();
        server.Prefixes.Add(baseUrl + "/");
        server.Start();
        // The loop ends when GetContext throws as the server is disposed.
        Task.Run(() =>
        {
            while (true)
            {
                HttpListenerContext context = server.GetContext();
                if (served.TryGetValue(context.Request.Url.AbsolutePath, out byte[] body))
                {
                    context.Response.OutputStream.Write(body);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        });

        ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(program, "SplitOnlineSetupBootstrapper.exe"));
        // Mono takes its temp path from TMPDIR, so the program's working folder lands where the
        // test can inspect it.
        start.Environment["TMPDIR"] = temp;
        using Process bootstrapper = Process.Start(start);
        // Every outcome ends in a message box, so OK is pressed until the program exits.
        Stopwatch clock = Stopwatch.StartNew();
        while (!bootstrapper.WaitForExit(500))
        {
            if (clock.Elapsed > TimeSpan.FromMinutes(1))
            {
                bootstrapper.Kill();
                Assert.Fail("The program did not exit within a minute.");
            }
            // Presses Return in every visible window to dismiss the message boxes.
            Process.Start("xdotool", "search --onlyvisible --name . key --window %@ Return").WaitForExit();
        }
        return (bootstrapper.ExitCode, temp);
    }
}
