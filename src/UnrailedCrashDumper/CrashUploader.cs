/*
 * Crash-reporting helper launched with a build identifier, an auto-upload flag and a list of crash
 * files, whose first entry is also read as the description text. Main asks the user through a
 * platform-specific yes/no dialog and may then send up to two multipart POSTs to ServerURL. The
 * first carries the files under 10 MiB plus any local Unrailed symbol and executable files. The
 * second is sent only if the first succeeded and the user said yes, and carries the larger files
 * LZ4-compressed. At the end, any file of 10 MiB or more that is still on disk is deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using K4os.Compression.LZ4.Streams;

namespace UnrailedCrashDumper
{
	class Program
	{
		[System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "MessageBoxA", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
		internal static extern int MsgBox(IntPtr hWnd, string lpText, string lpCaption, uint uType);

		private const string TITLE = "Unrailed Crash Dumper";
		private const string DESCRIPTION = "Unrailed has crashed do you want to upload a crash dump ?";
		public static readonly string ServerURL = Environment.GetEnvironmentVariable("CRASH_SERVER_URL") ?? "https://crash-reports.example:8443";

		public static void Main(string[] args)
		{
			CertManager.CreateMonoRootCerts();

			// With fewer than two arguments nothing is shown, uploaded or deleted.
			if (args.Count() < 2)
				return;

			// The comparison is case-insensitive, so "True" or "TRUE" enable auto upload and any
			// other value disables it.
			bool autoUpload = args[1].ToLower() == "true";

			bool clicked = false;
			if (Environment.OSVersion.Platform == PlatformID.Unix)
			{
				// Determine between MacOS and Linux
				bool isMac = Directory.Exists("/Applications")
							&& Directory.Exists("/System")
							&& Directory.Exists("/Users")
							&& Directory.Exists("/Volumes");

				if (isMac)
				{
					// The whole AppleScript is passed as one single-quoted -e argument. The dialog
					// result is printed to standard output, which is why output is redirected and
					// searched for ":Yes".
					string script = "-e '" +
						"display dialog \"" + DESCRIPTION + " \" " +
						"with icon caution " +
						"with title \"" + TITLE + "\" " +
						"buttons {\"Yes\" , \"No\"} " +
						"default button \"No\"" +
						"'";

					var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
					{
						FileName = "osascript",
						Arguments = script,
						RedirectStandardOutput = true,
						UseShellExecute = false,
					});
					process.WaitForExit();

					string output = process.StandardOutput.ReadToEnd();
					clicked = output.Contains(":Yes");
				}
				else
				{
					string flags = "--question --title \" " + TITLE + " \" --text \"" + DESCRIPTION + "\" --width=\"300\"";

					var process = System.Diagnostics.Process.Start("zenity", flags);
					process.WaitForExit();
					// zenity --question exits with code 0 when the user confirms, so any other
					// exit code counts as no.
					clicked = process.ExitCode == 0;
				}
			}
			else
			{
				// The flags are MB_YESNO, MB_ICONEXCLAMATION and MB_DEFBUTTON2, so No is the
				// default button; IDYES is 6.
				clicked = MsgBox(IntPtr.Zero, DESCRIPTION, TITLE, 0x00000004 + 0x00000030 + 0x00000100) == 6;
			}

			// With auto upload and a No answer, only the small report is sent. A Yes sends the
			// small report, then the big one if the first POST succeeded. With neither, nothing is
			// sent.
			if (autoUpload || clicked)
			{
				if (UploadSmallCrashDump(args) && clicked)
				{
					UploadBigCrashDump(args);
				}
			}
			DeleteBigFiles(args);
		}

		/// <summary>
		/// Deletes each existing file among args[2..] whose size is at least 10 * 1024 * 1024 =
		/// 10,485,760 bytes. The stream is opened only to read its length and is disposed before
		/// File.Delete, since an open handle can block deletion.
		/// </summary>
		public static void DeleteBigFiles(string[] args)
		{
			foreach (string filename in args.Skip(2))
			{
				if (!File.Exists(filename))
					continue;

				Stream stream = File.OpenRead(filename);
				if (stream.Length >= 10 * 1024 * 1024)
				{
					stream.Dispose();
					File.Delete(filename);
				}
				else
					stream.Dispose();
			}
		}

		private static bool UploadSmallCrashDump(string[] args)
		{
			Console.WriteLine("Upload dump");
			var streams = new List<Stream>();
			Console.Out.WriteLine(Environment.OSVersion.Platform.ToString());

			string osVersion = "";
			{
				Type mono = Type.GetType("Mono.Runtime");
				if (mono != null)
				{
					MethodInfo getDisplayName = mono.GetMethod(
						"GetDisplayName",
						BindingFlags.NonPublic | BindingFlags.Static
					);

					if (getDisplayName != null)
					{
						// A space is appended so IndexOf always finds one: a display name "A B"
						// yields "A", and a name without spaces is kept whole.
						string provisionalOsVersion = (string)getDisplayName.Invoke(null, null) + " ";
						osVersion = provisionalOsVersion.Substring(
							0, provisionalOsVersion.IndexOf(" ")
						);
					}
				}
				else
				{
					Version version = Environment.OSVersion.Version;
					osVersion = string.Format("{0}.{1}", version.Major, version.Minor);
				}
			}

			try
			{
				using (var client = new HttpClient())
				{
					using (var form = new MultipartFormDataContent())
					{
						form.Add(new StringContent(args[0]), "\"build\"");
						form.Add(new StringContent("true"), "\"autoUploaded\"");
						form.Add(new StringContent("crash"), "\"type\"");
						// args[2] is read here as description text and is also attached as a file
						// through Skip(2) below.
						form.Add(new StringContent(File.ReadAllText(args[2])), "\"description\"");
						form.Add(new StringContent(osVersion), "\"osVersion\"");
						form.Add(new StringContent(Environment.OSVersion.Platform.ToString()), "osPlatform");

						// One counter numbers all file parts. Local files use the prefix file_ and
						// argument files use file, so with two local files present the first
						// argument file becomes file2.
						int index = 0;
						if (File.Exists("Unrailed.sym"))
						{
							FileStream sym = File.OpenRead("Unrailed.sym");
							streams.Add(sym);
							form.Add(new StreamContent(sym), "file_" + index, "Unrailed.sym");
							index++;
						}
						if (File.Exists("Unrailed.sdb"))
						{
							FileStream sdb = File.OpenRead("Unrailed.sdb");
							streams.Add(sdb);
							form.Add(new StreamContent(sdb), "file_" + index, "Unrailed.sdb");
							index++;
						}
						if (File.Exists("Unrailed.pdb"))
						{
							FileStream pdb = File.OpenRead("Unrailed.pdb");
							streams.Add(pdb);
							form.Add(new StreamContent(pdb), "file_" + index, "Unrailed.pdb");
							index++;
						}
						if (File.Exists("Unrailed.exe"))
						{
							FileStream exe = File.OpenRead("Unrailed.exe");
							streams.Add(exe);
							form.Add(new StreamContent(exe), "file_" + index, "Unrailed.exe");
							index++;
						}

						foreach (string filename in args.Skip(2))
						{
							// A missing argument file makes OpenRead throw, which ends in the
							// catch below and a false result.
							Stream stream = File.OpenRead(filename);
							// Files of 10 MiB or more are left out here; only UploadBigCrashDump
							// sends them, and DeleteBigFiles removes any that remain.
							if (stream.Length >= 10 * 1024 * 1024)
							{
								stream.Dispose();
								continue;
							}

							StreamContent content = new StreamContent(stream);
							form.Add(content, "file" + index, Path.GetFileName(filename));

							// Each stream must stay open until the POST has read it, so it is
							// collected here and disposed in the finally block.
							streams.Add(stream);
							index++;
						}

						client.Timeout = TimeSpan.FromMinutes(60.0);
						// Blocks on .Result, and with the 60-minute timeout a slow upload can hold
						// the process for up to an hour.
						HttpResponseMessage result = client.PostAsync(ServerURL + "/uploadCrashReport", form).Result;

						Console.WriteLine(result.Content.ReadAsStringAsync().Result);
						Console.WriteLine("Upload replay result " + result.IsSuccessStatusCode);
						return result.IsSuccessStatusCode;
					}
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.ToString());
			}
			finally
			{
				foreach (Stream stream in streams)
				{
					stream.Dispose();
				}
			}

			return false;
		}

		/// <summary>
		/// Sends a second report that contains only the files of at least 10 MiB, each compressed
		/// in memory into an LZ4 frame and named with an added .lz4 suffix. Smaller files are
		/// skipped, and success is judged as in UploadSmallCrashDump.
		/// </summary>
		private static bool UploadBigCrashDump(string[] args)
		{
			Console.WriteLine("Upload dump");
			var streams = new List<Stream>();

			try
			{
				using (var client = new HttpClient())
				{
					using (var form = new MultipartFormDataContent())
					{
						form.Add(new StringContent(args[0]), "\"build\"");
						form.Add(new StringContent("true"), "\"autoUploaded\"");
						form.Add(new StringContent("crash"), "\"type\"");
						form.Add(new StringContent(File.ReadAllText(args[2])), "\"description\"");

						int index = 0;

						foreach (string filename in args.Skip(2))
						{
							string newFilename = filename;

							Stream stream = File.OpenRead(filename);
							if (stream.Length >= 10 * 1024 * 1024) // use compression on all files which would cost to much of quota
							{
								newFilename += ".lz4";
								MemoryStream compressed = new MemoryStream();

								// leaveOpen is true so that disposing the encoder, which completes
								// the LZ4 frame, leaves the MemoryStream usable for the upload.
								LZ4EncoderStream encoder = LZ4Stream.Encode(compressed, new LZ4EncoderSettings(), true);

								stream.CopyTo(encoder);
								encoder.Flush();
								encoder.Dispose();

								stream.Dispose();

								stream = compressed;
								// Rewound to the start; otherwise StreamContent would read from
								// the end and send an empty part.
								compressed.Position = 0;

								// The original is deleted as soon as its compressed copy is in
								// memory, before the POST, so it is gone even if the upload then
								// fails.
								File.Delete(filename);

								StreamContent content = new StreamContent(stream);
								form.Add(content, "file" + index, Path.GetFileName(newFilename));

								streams.Add(stream);
								index++;
							}
							else
								stream.Dispose();
						}

						client.Timeout = TimeSpan.FromMinutes(60.0);
						HttpResponseMessage result = client.PostAsync(ServerURL + "/uploadCrashReport", form).Result;

						Console.WriteLine(result.Content.ReadAsStringAsync().Result);
						Console.WriteLine("Upload replay result " + result.IsSuccessStatusCode);
						return result.IsSuccessStatusCode;
					}
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.ToString());
			}
			finally
			{
				foreach (Stream stream in streams)
				{
					stream.Dispose();
				}
			}

			return false;
		}
	}
}
