/*
 * Public fields for file output options. Only ResAndOriFileSameFolder starts true.
 */
namespace LordaFen.Common.Models
{
    class CdrFileCvtSettingsModel
    {

		public string SaveResFilePath;

		public bool AutoCreateDateFolder;

		public bool ResAndOriFileSameFolder = true;

		public bool CopyNotCvtFilesToResFolder;

		public bool OverwriteFile;

	}
}
