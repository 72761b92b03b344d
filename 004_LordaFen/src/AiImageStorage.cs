/*
 * Stores the AI gallery's history and favorites as two indented JSON files in
 * RootFolderPath\Data\AI_Gallery, and that folder is created when the object is constructed. Loads
 * return a new empty DTO when the file is missing, when the text deserializes to null, or when
 * reading throws. Saves turn a null argument into an empty DTO. They write the JSON to a sibling
 * .tmp file first and then swap it in with File.Replace or File.Move. Every load, save and folder
 * step catches exceptions and logs them through SilverLog instead of passing them to the caller.
 */
using LordaFen.Common.Models;
using Newtonsoft.Json;
using SilverInvokeCppLib.SilverLog;
using SilverUtil.SilverPathUtil;
using System;
using System.IO;

/// <summary>
/// AI 图库文本索引文件帮助类。
/// </summary>
internal sealed class AiImageStorage
{
    /// <summary>
    /// 历史文件路径。
    /// </summary>
    private readonly string _historyFilePath;

    /// <summary>
    /// 收藏文件路径。
    /// </summary>
    private readonly string _favoritesFilePath;

    /// <summary>
    /// 初始化图库文本索引文件帮助类。
    /// </summary>
    public AiImageStorage()
    {
        SilverRootPath silverRootPath = new SilverRootPath();
        string baseDirectoryPath = Path.Combine(silverRootPath.RootFolderPath, "Data", "AI_Gallery");

        // Creating the folder here gives later saves a place to write. If this fails, the error is
        // only logged and the constructor still sets both paths.
        EnsureDirectoryExists(baseDirectoryPath);

        _historyFilePath = Path.Combine(baseDirectoryPath, "history.json");
        _favoritesFilePath = Path.Combine(baseDirectoryPath, "favorites.json");
    }

    /// <summary>
    /// 读取历史和收藏 JSON 文件。
    /// </summary>
    public void LoadAll(out AiImageHistoryFileDto outHistoryFile, out AiImageFavoritesFileDto outFavoritesFile)
    {
        // History is read before favorites. Each file falls back to an empty DTO on its own, so
        // one bad file does not affect the other.
        outHistoryFile = LoadHistory();
        outFavoritesFile = LoadFavorites();
    }

    /// <summary>
    /// 读取历史 JSON 文件。
    /// </summary>
    public AiImageHistoryFileDto LoadHistory()
    {
        try
        {
            // A missing file on first run is a normal case and returns an empty document without
            // logging anything.
            if (!File.Exists(_historyFilePath))
            {
                return new AiImageHistoryFileDto();
            }

            string jsonText = File.ReadAllText(_historyFilePath);
            AiImageHistoryFileDto historyFile = JsonConvert.DeserializeObject<AiImageHistoryFileDto>(jsonText);

            // JSON text such as the literal null deserializes to null, so it is swapped for an
            // empty DTO and callers never receive null.
            if (historyFile == null)
            {
                return new AiImageHistoryFileDto();
            }

            return historyFile;
        }
        catch (Exception exception)
        {
            // Read and parse failures end here. They are logged with the path and the exception,
            // and an empty DTO is returned just as for a missing file.
            SilverLog.WriteSystemLog(
                SilverLogLevel.Error,
                string.Format("{0}：读取 AI 图库历史文本文件失败。FilePath = {1}，Exception = {2}", LogType.AI_Gallery.ToString(), _historyFilePath, exception),
                "CoraIconEdit",
                49);

            return new AiImageHistoryFileDto();
        }
    }

    /// <summary>
    /// 读取收藏 JSON 文件。
    /// </summary>
    public AiImageFavoritesFileDto LoadFavorites()
    {
        try
        {
            if (!File.Exists(_favoritesFilePath))
            {
                return new AiImageFavoritesFileDto();
            }

            string jsonText = File.ReadAllText(_favoritesFilePath);
            AiImageFavoritesFileDto favoritesFile = JsonConvert.DeserializeObject<AiImageFavoritesFileDto>(jsonText);

            if (favoritesFile == null)
            {
                return new AiImageFavoritesFileDto();
            }

            return favoritesFile;
        }
        catch (Exception exception)
        {
            SilverLog.WriteSystemLog(
                SilverLogLevel.Error,
                string.Format("{0}：读取 AI 图库收藏文本文件失败。FilePath = {1}，Exception = {2}", LogType.AI_Gallery.ToString(), _favoritesFilePath, exception),
                "CoraIconEdit",
                69);

            return new AiImageFavoritesFileDto();
        }
    }

    /// <summary>
    /// 保存历史 JSON 文件。
    /// </summary>
    public void SaveHistory(AiImageHistoryFileDto historyFile)
    {
        // A null argument still writes a file. An empty DTO is serialized and replaces whatever
        // the file held before.
        if (historyFile == null)
        {
            historyFile = new AiImageHistoryFileDto();
        }

        SaveJsonFile(_historyFilePath, historyFile);
    }

    /// <summary>
    /// 保存收藏 JSON 文件。
    /// </summary>
    public void SaveFavorites(AiImageFavoritesFileDto favoritesFile)
    {
        if (favoritesFile == null)
        {
            favoritesFile = new AiImageFavoritesFileDto();
        }

        SaveJsonFile(_favoritesFilePath, favoritesFile);
    }

    /// <summary>
    /// 原子保存 JSON 文件，降低异常中断导致半截文件的风险。
    /// </summary>
    private static void SaveJsonFile(string filePath, object fileDto)
    {
        try
        {
            // The folder is checked again at save time because it may have been removed after
            // construction.
            string folderPath = Path.GetDirectoryName(filePath);

            if (!string.IsNullOrWhiteSpace(folderPath))
            {
                EnsureDirectoryExists(folderPath);
            }

            string jsonText = JsonConvert.SerializeObject(fileDto, Formatting.Indented);
            // The temp file sits beside the target, so for example history.json is written to
            // history.json.tmp in the same folder.
            string tempFilePath = filePath + ".tmp";

            File.WriteAllText(tempFilePath, jsonText);

            // File.Replace needs the destination to exist already, so the very first save moves
            // the temp file into place instead. Passing null as the backup path means no backup
            // copy is kept.
            if (File.Exists(filePath))
            {
                File.Replace(tempFilePath, filePath, null);
            }
            else
            {
                File.Move(tempFilePath, filePath);
            }
        }
        catch (Exception exception)
        {
            // A failure is only logged, and the caller gets no sign that the file was not saved.
            SilverLog.WriteSystemLog(
                SilverLogLevel.Error,
                string.Format("{0}：保存 AI 图库文本文件失败。FilePath = {1}，Exception = {2}", LogType.AI_Gallery.ToString(), filePath, exception),
                "CoraIconEdit",
                118);
        }
    }

    /// <summary>
    /// 兜底创建目录。
    /// </summary>
    private static void EnsureDirectoryExists(string folderPath)
    {
        try
        {
            // A blank path is skipped so that neither creation call gets an empty name.
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                return;
            }

            // Directory.CreateDirectory is used only when the library call returns false. It
            // succeeds without doing anything if the folder already exists.
            bool silverCreated = PathUtil.StkSilverMakeDir(folderPath, null);

            if (!silverCreated)
            {
                Directory.CreateDirectory(folderPath);
            }

            PathUtil.ChangePathFullAccessForUsers(folderPath);
        }
        catch (Exception exception)
        {
            SilverLog.WriteSystemLog(
                SilverLogLevel.Error,
                string.Format("{0}：创建 AI 图库目录失败。FolderPath = {1}，Exception = {2}", LogType.AI_Gallery.ToString(), folderPath, exception),
                "CoraIconEdit",
                140);
        }
    }
}
