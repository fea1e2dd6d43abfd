/*
 * Each test starts a fresh stub server on a free loopback port, writes a small PNG into its own
 * temp folder, and runs the program under mono with both service endpoints pointed at the stub.
 * Run passes the user, a password, the project, the image and the output path, and returns the
 * exit code. xUnit builds a new instance per test, so Dispose tears down each stub and folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ConsoleApplication3.Tests
{
    // Runs the built program with mono, as its users do, against stubs/huaweicloud.py on a free loopback port.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Climbs four folders from the test output directory to reach the repository root.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        static readonly string Exe = Path.Combine(Root, "src/bin/Debug/net48/ConsoleApplication3.exe");
        readonly string dir = Directory.CreateTempSubdirectory().FullName;
        readonly string image, result;
        readonly int port;
        readonly Process stub;

        public ProgramTests()
        {
            // Binding to port 0 lets the OS pick a free port; the listener is stopped so the stub
            // can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            image = Path.Combine(dir, "invoice.png");
            result = Path.Combine(dir, "result.json");
            // A 2x1 PNG, RGB, made here.
            File.WriteAllBytes(image, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAIAAAABCAIAAAB7QOjdAAAADUlEQVR4nGP4zwAE/wEHAAH/4iOeWQAAAABJRU5ErkJggg=="));
            stub = Process.Start("python3", $"\"{Path.Combine(Root, "stubs/huaweicloud.py")}\" {port} alice s3cret");
            // Polls until the stub accepts a connection, sleeping 100 ms between tries; on the
            // 101st failure the filter no longer matches and the exception fails the test.
            for (int i = 0; ; i++)
            {
                try { new TcpClient("127.0.0.1", port).Dispose(); break; }
                catch (SocketException) when (i < 100) { Thread.Sleep(100); }
            }
        }

        public void Dispose()
        {
            stub.Kill();
            Directory.Delete(dir, true);
        }

        int Run(string password)
        {
            var start = new ProcessStartInfo("mono") { RedirectStandardError = true };
            foreach (var arg in new[] { Exe, "alice", password, "project-1", image, result })
                start.ArgumentList.Add(arg);
            start.Environment["IAM_ENDPOINT"] = $"http://127.0.0.1:{port}/v3/auth/tokens";
            start.Environment["OCR_ENDPOINT"] = $"http://127.0.0.1:{port}/v1.0/ocr/vat-invoice";
            using var program = Process.Start(start);
            // Draining stderr before waiting keeps the child from blocking on a full pipe.
            program.StandardError.ReadToEnd();
            program.WaitForExit();
            return program.ExitCode;
        }

        [Fact]
        public void WritesTheOcrAnswerForAnImage()
        {
            Assert.Equal(0, Run("s3cret"));
            // The file must hold exactly this JSON, with a byte count of at least 1.
            Assert.Matches("^\\{\"result\": \\{\"image_format\": \"png\", \"image_bytes\": [1-9][0-9]*\\}\\}$", File.ReadAllText(result));
        }

        [Fact]
        public void WrongPasswordFailsAndWritesNoResult()
        {
            Assert.NotEqual(0, Run("wrong"));
            Assert.False(File.Exists(result));
        }
    }
}
