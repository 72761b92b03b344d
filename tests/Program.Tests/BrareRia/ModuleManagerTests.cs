using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using LordaFen.Bridge;
using LordaFen.Services;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests.BrareRia
{
	// The suite's root folder is read from the registry by every part, so these run alone.
	[CollectionDefinition(nameof(ModuleManagerTests), DisableParallelization = true)]
	public class ModuleManagerRootCollection
	{
	}

	[Collection(nameof(ModuleManagerTests))]
	public class ModuleManagerTests : IDisposable
	{
		private const string RootKey = @"SOFTWARE\Drareria";
		private readonly string root = Path.Combine(Path.GetTempPath(), "brhost-modules-" + Guid.NewGuid().ToString("N"));
		private readonly object previousRoot;

		// The back end's module catalogue and package download, served from memory.
		private sealed class CatalogueClient : IDrareriaHttpClient
		{
			public string Catalogue;
			public byte[] Package;

			/// <summary>
			/// Every request gets the catalogue whatever its URL, and every download writes the
			/// package to the path asked for.
			/// </summary>
			public Task<HttpProxyResponse> SendHttpRequestAsync(HttpProxyRequest request, int timeoutMs = 30000)
			{
				return Task.FromResult(new HttpProxyResponse { Success = true, StatusCode = 200, Body = Catalogue });
			}

			public Task<HttpDownloadBridgeResponse> DownloadHttpFileAsync(HttpDownloadBridgeRequest request, int timeoutMs = 60000)
			{
				File.WriteAllBytes(request.TargetFilePath, Package);
				return Task.FromResult(new HttpDownloadBridgeResponse { Success = true, SavedFilePath = request.TargetFilePath });
			}

			public event EventHandler<HttpDownloadNotificationEventArgs> DownloadProgressChanged { add { } remove { } }
			public HttpProxyResponse SendHttpRequest(HttpProxyRequest request, int timeoutMs = 30000) => throw new NotSupportedException();
			public HttpDownloadBridgeResponse DownloadHttpFile(HttpDownloadBridgeRequest request, int timeoutMs = 60000) => throw new NotSupportedException();
			public HttpUploadBridgeResponse UploadHttpFile(HttpUploadBridgeRequest request, int timeoutMs = 60000) => throw new NotSupportedException();
			public byte[] GetBytes(string url, int timeoutMs = 30000) => throw new NotSupportedException();
			public Task<HttpUploadBridgeResponse> UploadHttpFileAsync(HttpUploadBridgeRequest request, int timeoutMs = 60000) => throw new NotSupportedException();
			public Task<byte[]> GetBytesAsync(string url, int timeoutMs = 30000) => throw new NotSupportedException();
			public Task<HttpProxyStreamResponse> OpenStreamAsync(HttpProxyRequest request, int timeoutMs = 30000) => throw new NotSupportedException();
		}

		public ModuleManagerTests()
		{
			Directory.CreateDirectory(root);
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RootKey))
			{
				// The user's own RootPath, put back by Dispose; null when there was none.
				previousRoot = key.GetValue("RootPath");
				key.SetValue("RootPath", root);
			}
		}

		public void Dispose()
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RootKey))
			{
				// A value that was absent before is removed rather than left pointing at the
				// deleted folder.
				if (previousRoot == null)
				{
					key.DeleteValue("RootPath", false);
				}
				else
				{
					key.SetValue("RootPath", previousRoot);
				}
			}
			Directory.Delete(root, true);
		}

		// A refused package takes the download's placeholder record away again, and a catalogue
		// without this platform's package is refused before anything is recorded.
		[Theory]
		[InlineData(true, true, "Installed")]
		[InlineData(true, false, "NotInstalled")]
		[InlineData(false, true, "NotInstalled")]
		public async Task InstallModule_InstallsOnlyAVerifiedPackageForThisPlatform(bool forThisPlatform, bool hashMatches, string state)
		{
			byte[] package = ZipOf("HdPreview/HdPreview.exe", "exe");
			// A well-formed but wrong hash, 64 hex digits like the real one.
			string sha256 = hashMatches ? Sha256Of(package) : new string('0', 64);
			// linux-arm never matches this machine, so the catalogue lists no package for it.
			string platform = forThisPlatform ? (Environment.Is64BitOperatingSystem ? "win-x64" : "win-x86") : "linux-arm";
			CatalogueClient client = new CatalogueClient
			{
				Package = package,
				Catalogue = "{\"code\":10000,\"data\":{\"modules\":[{\"name\":\"HdPreview\",\"display_name\":\"HD\",\"version\":\"1.2.0\",\"download\":{\""
					+ platform + "\":{\"url\":\"http://127.0.0.1/HdPreview.zip\",\"size\":" + package.Length + ",\"sha256\":\"" + sha256 + "\"}}}]}}"
			};
			ModuleManager manager = new ModuleManager(client);

			ErrorInfo result = await manager.InstallModuleAsync("HdPreview", null, CancellationToken.None);

			bool installed = state == "Installed";
			Assert.Equal(installed, result.IsValid());
			Assert.Equal(state, manager.GetInstallState("HdPreview").ToString());
			// An install unpacks the package into Modules/HdPreview under the root taken from the
			// registry.
			Assert.Equal(installed, File.Exists(Path.Combine(root, "Modules", "HdPreview", "HdPreview.exe")));
			Assert.Equal(installed ? "1.2.0" : null, manager.GetInstalledVersion("HdPreview"));
		}

		// The plug-in page's update check stages an SDK package only when it is newer than the
		// installed one and matches its hash. The library, always newer, comes after it; the record
		// of staged files, written as the run ends, tells that the run is over.
		[Theory]
		[InlineData("2.0.0", true, true)]
		[InlineData("1.0.0", true, false)]
		[InlineData("2.0.0", false, false)]
		public async Task UpdateCheck_StagesOnlyANewerVerifiedPackage(string remoteSdk, bool hashMatches, bool staged)
		{
			string baseDir = AppDomain.CurrentDomain.BaseDirectory;
			string staging = Path.Combine(baseDir, Key(-1226076057));
			string record = Path.Combine(baseDir, Key(-1226075105));
			// The folder named 1.0.0 is the installed version that the remote one is compared
			// with.
			Directory.CreateDirectory(Path.Combine(baseDir, Key(-1226075621), "1.0.0"));
			byte[] package = ZipOf("sdk.dll", "sdk");
			string md5;
			using (MD5 hash = MD5.Create())
			{
				// Lowercase hex without dashes, 32 digits.
				md5 = BitConverter.ToString(hash.ComputeHash(package)).Replace("-", string.Empty).ToLowerInvariant();
			}
			HttpListener server = LocalServer.Start(string.Empty, out string url);
			// Every request, to the sdk or the library URL, gets the same package bytes. Closing
			// the listener makes GetContext throw, which ends this discarded task.
			_ = Task.Run(() =>
			{
				while (server.IsListening)
				{
					HttpListenerContext context = server.GetContext();
					context.Response.OutputStream.Write(package, 0, package.Length);
					context.Response.Close();
				}
			});
			JObject components = new JObject
			{
				[Key(-1226075636)] = remoteSdk, [Key(-1226075554)] = url + "sdk", [Key(-1226075578)] = hashMatches ? md5 : new string('0', 32),
				[Key(-1226075181)] = "9.0.0", [Key(-1226075363)] = url + "library", [Key(-1226075391)] = md5
			};
			CatalogueClient client = new CatalogueClient { Catalogue = new JObject { [Key(-1226076051)] = 1, [Key(-1226075923)] = components }.ToString() };
			try
			{
				new PackageUpdater(client).StartUpdate();
				// StartUpdate returns before the run ends; wait up to 300 × 100 ms, about 30 s,
				// for the record.
				for (int i = 0; i < 300 && !File.Exists(record); i++)
				{
					await Task.Delay(100);
				}

				Assert.True(File.Exists(record));
				Assert.Equal(staged, File.Exists(Path.Combine(staging, Key(-1226075621), remoteSdk, "sdk.dll")));
			}
			finally
			{
				// The staged files sit in the base directory, which outlives the test, so they are
				// removed here.
				server.Close();
				File.Delete(record);
				Directory.Delete(staging, true);
				Directory.Delete(Path.Combine(baseDir, Key(-1226075621)), true);
			}
		}

		private static string Key(int id) => ResourceStrings.fqv(id);

		private static byte[] ZipOf(string entryName, string content)
		{
			using (MemoryStream stream = new MemoryStream())
			{
				// leaveOpen keeps the stream usable after the archive is disposed; disposing it
				// writes the zip's central directory, so ToArray comes after the inner block.
				using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
				using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entryName).Open()))
				{
					writer.Write(content);
				}
				return stream.ToArray();
			}
		}

		private static string Sha256Of(byte[] data)
		{
			using (SHA256 sha = SHA256.Create())
			{
				return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", string.Empty).ToLowerInvariant();
			}
		}
	}
}
