/*
 * Uploads a local file to object storage and returns a result describing it. UploadFileAsync
 * checks its arguments, builds a storage prefix from the caller's prefix and the current year and
 * month, and hands the file to a FileUploadPipeline with an HTTP record transport and this
 * instance as the object putter. The pipeline calls CheckFileSize for a size limit and
 * IOssObjectPutter.PutAsync for the byte transfer, which goes through PutFileAsync and
 * PutObjectAsync to OssDirectUploader. A ProgressContext turns byte counts into whole percentages,
 * and MapException turns pipeline failures into standard exception types.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using LordaFen.Common;
using LordaFen.Services;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using SilverUtil.FileUpload;
using SilverUtil.Logging;
using LogLevel = SilverUtil.Logging.LogLevel;

#nullable enable

internal sealed partial class OssFileUploadService : ISelroNexFileUploadService, IOssObjectPutter
{
	private readonly IDrareriaHttpClient httpClient;

	public OssFileUploadService(IDrareriaHttpClient httpClient)
	{
		// A null client is rejected here, so later uploads can use the field without checking it.
		this.httpClient = httpClient ?? throw new ArgumentNullException(ResourceStrings.fqv(-1226178547));
	}

	public async Task<SelroNexFileUploadResult> UploadFileAsync(string localFilePath, string objectKeyPrefix, IProgress<int>? progress = null)
	{
		if (string.IsNullOrEmpty(localFilePath))
		{
			throw new ArgumentException(ResourceStrings.fqv(-1226178414), ResourceStrings.fqv(-1226178373));
		}
		if (string.IsNullOrEmpty(objectKeyPrefix))
		{
			throw new ArgumentException(ResourceStrings.fqv(-1226178393), ResourceStrings.fqv(-1226178356));
		}
		// Existence is checked before any network work, and the same FileInfo later supplies the
		// result's name, size and extension.
		FileInfo fileInfo = new FileInfo(localFilePath);
		if (!fileInfo.Exists)
		{
			throw new FileNotFoundException(ResourceStrings.fqv(-1226178306), localFilePath);
		}
		DateTime now = DateTime.Now;
		// The prefix uses local time, so uploads made on either side of a month boundary go under
		// different prefixes.
		string storagePrefix = string.Format(ResourceStrings.fqv(-1226178323), objectKeyPrefix, now.Year, now.Month);
		FileRecordUploadResult uploadResult;
		try
		{
			// This instance is passed as the IOssObjectPutter, so the pipeline's transfer step
			// comes back to IOssObjectPutter.PutAsync below.
			uploadResult = await new FileUploadPipeline(new DrareriaHttpFileRecordTransport(this.httpClient), this, 30000).UploadAsync(localFilePath, storagePrefix, CheckFileSize, CreateByteProgress(progress, fileInfo.Length)).ConfigureAwait(false);
		}
		catch (FileRecordException ex)
		{
			// Only FileRecordException is translated; any other exception from the pipeline
			// propagates unchanged.
			throw MapException(ex);
		}
		// StoragePath is built here from the prefix, the key the pipeline returned and the local
		// file's extension, not read from the server.
		return new SelroNexFileUploadResult
		{
			FileKey = uploadResult.FileKey,
			OriginalName = fileInfo.Name,
			SizeBytes = fileInfo.Length,
			StoragePath = storagePrefix + uploadResult.FileKey + fileInfo.Extension
		};
	}

	protected Task PutFileAsync(OssCredential credential, FileInfo fileInfo, IProgress<long>? progress)
	{
		return this.PutObjectAsync(credential, fileInfo.FullName, FileRecordApi.GuessMimeType(fileInfo.Extension), progress);
	}

	private static IProgress<long>? CreateByteProgress(IProgress<int>? perFile, long totalBytes)
	{
		ProgressContext context = new ProgressContext();
		context.fileLength = totalBytes;
		context.progress = perFile;
		// Returns null when there is no listener or the file is empty, which also keeps
		// ReportBytes from dividing by zero.
		if (context.progress == null || context.fileLength <= 0)
		{
			return null;
		}
		// Starting at -1 means the first report, even 0%, differs from the last value and is
		// passed on.
		context.reportState = -1;
		// Progress<long> posts each callback to the synchronization context captured here, if
		// there is one.
		return new Progress<long>(context.ReportBytes);
	}

	private async Task PutObjectAsync(OssCredential credential, string localFilePath, string contentType, IProgress<long>? progress)
	{
		try
		{
			await new OssDirectUploader().PutAsync(credential, localFilePath, contentType, progress).ConfigureAwait(false);
		}
		catch (InvalidOperationException)
		{
			// InvalidOperationException is rethrown as is, keeping its type and message for the
			// caller.
			throw;
		}
		catch (Exception ex)
		{
			// Other failures are logged at debug level with the bucket (or a fixed text when
			// credential is null), the file name and the exception type, then wrapped so the
			// original stays available as InnerException.
			LocalLogger.Write(ResourceStrings.fqv(-1226174568), ResourceStrings.fqv(-1226174584) + (credential == null ? ResourceStrings.fqv(-1226174497) : credential.bucket) + ResourceStrings.fqv(-1226174505) + Path.GetFileName(localFilePath) + ResourceStrings.fqv(-1226174518) + ex.GetType().Name + ResourceStrings.fqv(-1226174468) + ex.Message, LogLevel.Debug, ResourceStrings.fqv(-1226174477), 101);
			throw new Exception(ResourceStrings.fqv(-1226174607), ex);
		}
	}

	Task IOssObjectPutter.PutAsync(OssCredential credential, string localFilePath, string mimeType, IProgress<long>? bytesProgress)
	{
		// The content type that reaches PutObjectAsync is the one PutFileAsync derives from the
		// file extension.
		return this.PutFileAsync(credential, new FileInfo(localFilePath), bytesProgress);
	}

	private static Exception? CheckFileSize(FileInfo fileInfo)
	{
		string text = (fileInfo.Extension?.ToLowerInvariant() ?? string.Empty);
		// One specific extension gets a 200 MB limit, and every other extension, including none,
		// gets 20 MB.
		long num = ((text == ResourceStrings.fqv(-1226178558)) ? 200L : 20L);
		long num2 = num * 1024 * 1024;
		if (fileInfo.Length > num2)
		{
			// The exception is returned, not thrown, and the pipeline receives it through the
			// delegate. Sizes are cut to whole megabytes, so a 25.9 MB file under the 20 MB limit
			// reports 25 and 20.
			return new InvalidOperationException(string.Format(ResourceStrings.fqv(-1226178505), fileInfo.Name, fileInfo.Length / 1024 / 1024, num2 / 1024 / 1024));
		}
		return null;
	}

	private static Exception MapException(FileRecordException ex)
	{
		// Known business codes are matched first. An unmatched code falls back to the HTTP status,
		// where 401 and 403 become UnauthorizedAccessException and any other status a
		// CodedException with the original code. A missing message is replaced by fixed text, and
		// code 20001 always uses fixed text.
		return ex.Code switch
		{
			20001 => new UnauthorizedAccessException(ResourceStrings.fqv(-1226178444)), 
			40402 => new FileNotFoundException(ex.Message ?? ResourceStrings.fqv(-1226178153)), 
			40409 => new InvalidOperationException(ex.Message ?? ResourceStrings.fqv(-1226178118)), 
			40252 => new CodedException(40252, ex.Message ?? ResourceStrings.fqv(-1226178083)), 
			_ => ex switch
			{
				_ when ex.StatusCode == 401 || ex.StatusCode == 403 => new UnauthorizedAccessException(ResourceStrings.fqv(-1226178444)), 
				_ => new CodedException(ex.Code, ex.Message ?? ResourceStrings.fqv(-1226178072)), 
			}, 
		};
	}

	private sealed partial class ProgressContext
	{
		public long fileLength;

		/// <summary>
		/// Last percentage passed on, or -1 before the first report.
		/// </summary>
		public int reportState;

		public IProgress<int>? progress;

		/// <summary>
		/// Turns bytes sent into a whole percentage of the file and reports each new value once.
		/// </summary>
		public void ReportBytes(long bytesSent)
		{
			// Example: 1,234,567 of 2,000,000 bytes gives 123,456,700 / 2,000,000 = 61. The clamp
			// keeps overshooting or negative counts within 0 to 100.
			int percent = (int)Math.Max(0L, Math.Min(100L, bytesSent * 100L / this.fileLength));
			if (percent == this.reportState)
			{
				return;
			}
			this.reportState = percent;
			this.progress?.Report(percent);
		}
	}
}
