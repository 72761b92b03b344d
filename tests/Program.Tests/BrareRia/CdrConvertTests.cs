using System;
using System.IO;
using System.Threading;
using DrareriaCdrConvert.Convert;
using SilverUtil.Models;
using Xunit;

namespace Program.Tests.BrareRia
{
	public class CdrConvertTests : IDisposable
	{
		private readonly string folder = Path.Combine(Path.GetTempPath(), "brhost-convert-" + Guid.NewGuid().ToString("N"));
		private readonly string source;
		private readonly string target;

		public CdrConvertTests()
		{
			Directory.CreateDirectory(folder);
			// No licence ticket in the shared folder.
			SharedStorage.overrideDataFolder = Path.Combine(folder, "shared");
			source = Path.Combine(folder, "logo.cdr");
			target = OutputPath.DefaultFor(source, 1400);
			File.WriteAllBytes(source, new byte[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F', 0, 0, 0, 0 });
		}

		public void Dispose()
		{
			SharedStorage.overrideDataFolder = null;
			Directory.Delete(folder, true);
		}

		[Fact]
		public void Conversion_WithoutLicence_IsRefusedOnEveryPath()
		{
			ConvertResult shell = new CdrConversionService().ConvertFile(source, target, 1400, CdrVersion2.Overwrite, null, CancellationToken.None);
			ConvertResult toolbox = new CdrVersionConverter().Convert(source, target, 1400);
			ConvertResult gate = new LicenseGate(new ConvertLicenseLoader()).EnsureUsableAsync().Result;

			foreach (ConvertResult result in new[] { shell, toolbox, gate })
			{
				Assert.Equal(ConvertStatus.Refused, result.Status);
				Assert.Equal(RefusalKind.NotLicensed, result.Kind);
			}
			Assert.False(File.Exists(target));
		}

		[Fact]
		public void Conversion_ToAnExistingTargetThatIsSkipped_StopsBeforeTheLicence()
		{
			File.WriteAllText(target, "kept");

			ConvertResult result = new CdrConversionService().ConvertFile(source, target, 1400, CdrVersion2.Skip, null, CancellationToken.None);

			Assert.Equal(RefusalKind.Skipped, result.Kind);
			Assert.Equal("kept", File.ReadAllText(target));
		}

		// The conversion list marks a file as needing none when its version code is at or below the
		// target's: an X4 file is marked, a 2022 file stays to convert.
		[Theory]
		[InlineData("X4", true)]
		[InlineData("2022", false)]
		public void FileVersion_IsReadInTheConvertersCodes(string version, bool noConvert)
		{
			int code = int.Parse(CdrVersion.GetCdrVersionByVersionName(version).CdrVersionStr);

			Assert.Equal(noConvert, PatchVersion.Targets["CorelDRAW X4"] >= code);
		}

		[Fact]
		public void ThumbnailRefresh_GoesOnWhenTheCacheCannotBeCreated()
		{
			// A folder with a file in it: the cache is created before the folders are read.
			File.WriteAllText(source, "cdr");
			Assert.Equal(0, ShellThumbnailHelper.RefreshThumbnails(new[] { folder }));
		}
	}
}
