using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using K4os.Compression.LZ4.Streams;
using Xunit;

namespace UnrailedCrashDumper.Tests
{
	// Runs the built UnrailedCrashDumper.exe under mono as the game starts it, in a temp folder,
	// against the stand-in crash server from stubs/, with the dialog answered by a zenity script.
	public class CrashDumperTests : IDisposable
	{
		/// <summary>
		/// The tests use sizes on either side of this limit. Exactly 10 MiB is uploaded after a yes
		/// answer, while 10 MiB + 1 is deleted without being sent during auto-upload.
		/// </summary>
		private const int TenMiB = 10 * 1024 * 1024;
		private readonly string work = Directory.CreateTempSubdirectory().FullName;
		private Process server;
		private string output;

		private string Reports => Path.Combine(work, "reports");

		private byte[] Dump(string name, int size)
		{
			var bytes = new byte[size];
			Random.Shared.NextBytes(bytes);
			File.WriteAllBytes(Path.Combine(work, name), bytes);
			return bytes;
		}

		private int Run(bool withServer, string autoUpload, bool answerYes, params string[] dumps)
		{
			// Binding to port 0 makes the OS choose a free port. Stopping the listener releases
			// that port so the server can bind it.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			if (withServer)
			{
				server = Process.Start("dotnet", [Path.Combine(AppContext.BaseDirectory, "CrashReportServer.dll"), "--urls", url, "--reports", Reports]);
				// GetAsync throws only when the connection fails, so any response, even a 404,
				// counts as the server being up. The filter stops matching at i = 100, which is
				// about ten seconds, and the exception then escapes.
				for (int i = 0; ; i++)
				{
					try { new HttpClient().GetAsync(url).Wait(); break; }
					catch (AggregateException) when (i < 100) { Thread.Sleep(100); }
				}
			}

			string bin = Directory.CreateDirectory(Path.Combine(work, "bin")).FullName;
			// The dumper runs the script found through PATH, and the exit code stands for the
			// dialog answer: 0 means yes and 1 means no.
			File.WriteAllText(Path.Combine(bin, "zenity"), "#!/bin/sh\nexit " + (answerYes ? 0 : 1) + "\n");
			File.SetUnixFileMode(Path.Combine(bin, "zenity"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
			File.WriteAllText(Path.Combine(work, "crash.txt"), "crashed on level 3");

			// Both the test project folder and the target framework are swapped in the test output
			// path to find the dumper's build output.
			string exe = AppContext.BaseDirectory.Replace("tests/UnrailedCrashDumper.Tests", "src/UnrailedCrashDumper").Replace("net10.0", "net48") + "UnrailedCrashDumper.exe";
			var start = new ProcessStartInfo("mono", [exe, "1.2.3", autoUpload, "crash.txt", .. dumps]) { WorkingDirectory = work, RedirectStandardOutput = true };
			start.Environment["CRASH_SERVER_URL"] = url;
			// With HOME set and XDG_CONFIG_HOME removed, the dumper writes config under
			// work/.config, where the first test looks for certificates.
			start.Environment["HOME"] = work;
			start.Environment.Remove("XDG_CONFIG_HOME");
			start.Environment["PATH"] = bin + ":" + start.Environment["PATH"];
			using (var dumper = Process.Start(start))
			{
				// Standard output is read to the end before waiting for exit, so a full pipe
				// cannot block the child.
				output = dumper.StandardOutput.ReadToEnd();
				dumper.WaitForExit();
				return dumper.ExitCode;
			}
		}

		public void Dispose()
		{
			server?.Kill();
			server?.WaitForExit();
			Directory.Delete(work, true);
		}

		[Fact]
		public void AutoUploadSendsFieldsSymbolsAndSmallDumpThenDeletesBigDump()
		{
			File.WriteAllText(Path.Combine(work, "Unrailed.pdb"), "symbols");
			byte[] small = Dump("small.dmp", 1000);
			Dump("big.dmp", TenMiB + 1);

			Assert.Equal(0, Run(true, "true", false, "small.dmp", "big.dmp"));

			// A single folder means exactly one POST reached the server.
			string report = Assert.Single(Directory.GetDirectories(Reports));
			string[] fields = File.ReadAllLines(Path.Combine(report, "fields.txt"));
			Assert.Contains("build=1.2.3", fields);
			Assert.Contains("description=crashed on level 3", fields);
			Assert.Contains("type=crash", fields);
			Assert.Contains("osPlatform=Unix", fields);
			Assert.Equal("symbols", File.ReadAllText(Path.Combine(report, "Unrailed.pdb")));
			Assert.Equal(small, File.ReadAllBytes(Path.Combine(report, "small.dmp")));
			Assert.False(File.Exists(Path.Combine(report, "big.dmp")));
			Assert.False(File.Exists(Path.Combine(work, "big.dmp")));
			foreach (string cert in new[] { "4f06f81d.0", "6187b673.0" })
				Assert.StartsWith("-----BEGIN CERTIFICATE-----", File.ReadAllText(Path.Combine(work, ".config/.mono/new-certs/Trust", cert)));
		}

		[Fact]
		public void AnsweredYesUploadsDumpOfTenMiBCompressedThenDeletesIt()
		{
			byte[] dump = Dump("exact.dmp", TenMiB);

			Assert.Equal(0, Run(true, "false", true, "exact.dmp"));

			using (var decoded = new MemoryStream())
			{
				// The server numbers folders by count + 1, so this dump is expected in the second
				// report stored in this run.
				using (var lz4 = LZ4Stream.Decode(File.OpenRead(Path.Combine(Reports, "2", "exact.dmp.lz4"))))
					lz4.CopyTo(decoded);
				Assert.Equal(dump, decoded.ToArray());
			}
			Assert.False(File.Exists(Path.Combine(work, "exact.dmp")));
		}

		[Fact]
		public void AnsweredNoWithoutAutoUploadSendsNothingAndKeepsSmallDump()
		{
			Dump("small.dmp", 1000);
			Dump("big.dmp", TenMiB);

			Assert.Equal(0, Run(true, "false", false, "small.dmp", "big.dmp"));

			// The server creates the reports folder on every POST, so its absence shows that no
			// request arrived.
			Assert.False(Directory.Exists(Reports));
			Assert.True(File.Exists(Path.Combine(work, "small.dmp")));
			Assert.False(File.Exists(Path.Combine(work, "big.dmp")));
		}

		[Fact]
		public void FailedUploadSkipsBigUploadAndStillDeletesBigDump()
		{
			Dump("big.dmp", TenMiB);

			Assert.Equal(0, Run(false, "false", true, "big.dmp"));

			// With no server running, exactly one upload attempt is expected in the output.
			Assert.Single(output.Split('\n'), line => line == "Upload dump");
			Assert.False(File.Exists(Path.Combine(work, "big.dmp")));
		}
	}
}
