/*
 * Represents one CorelDRAW file in a conversion list. The constructor reads the file's header
 * info, thumbnail and version, starts a background font check, and sets the first state the UI
 * shows. CheckCvtVersionAsync does the work. It checks the size, then either copies the file
 * unchanged when the target major version is not older, or uploads the file to OSS, posts a JSON
 * request, reads data.fileDownUrl from the reply and downloads the result into the save folder.
 * Each state helper writes the same five properties, so the last helper called decides what the
 * user sees.
 */
using Corel.Interop.VGCore;
using GalaSoft.MvvmLight.Command;
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using static LordaFen.Utils.LogUtils;
using GalaSoft.MvvmLight;
using SilverUtil.Models;
using LordaFen.Common.Models;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using SilverUtil.SilverHttpUtil;
using Newtonsoft.Json.Linq;
using SilverUtil.SivlerHttpUtil;
using LordaFen;
using LordaFen.Utils;
using LordaFen.ViewModels;
using Newtonsoft.Json;
using SilverInvokeCppLib.SilverLog;
using Aliyun.OSS;

internal sealed class CdrFileViewModel : ViewModelBase
{
    private string cdrFilePath;
    private string cdrFileName;
    private string cdrFileVersion;
    private BitmapSource cdrFileThumbnail;
    private bool isChecked;
    private bool isCvt;
    private string resCdrFilePath;
    private string stateText;
    private string errInfo;
    private System.Windows.Media.Color stateTextColor;
    private Visibility operatePanelVisibility;
    /// <summary>
    /// Combined delegate built by AddFinishedHandler and RemoveFinishedHandler. It is null until a
    /// handler is added, which is why RaiseFinishedAsync uses ?.Invoke.
    /// </summary>
    private FileFinishedCvtHandler operationCompleted;
    /// <summary>
    /// Backing field only. Unlike the other properties, its setter raises no change notification.
    /// </summary>
    private CvtState cdrFileCvtState;
    /// <summary>
    /// Stays null when parsing throws or returns nothing. CheckCvtVersionAsync and CheckLackFonts
    /// both depend on it being set.
    /// </summary>
    private CdrFileInfo cdrFileInfo;

    public CdrFileViewModel(string filePath)
    {
        this.CdrFilePath = filePath;
        this.CdrFileName = Path.GetFileName(this.CdrFilePath);
        this.StartCvtCommand = new RelayCommand(this.StartConversion);
        this.OpenResFileLocalCommand = new RelayCommand(this.OpenResFileByLocal);
        this.OpenResFileByCdrCommand = new RelayCommand(this.OpenResFileByCdr);
        this.OpenOriFileLocalCommand = new RelayCommand(this.OpenOriFileByLocal);
        // The waiting state is set first so that a parse failure below, or CheckCanCvt at the end,
        // can overwrite it.
        ReadyCvt();
        try
        {
            cdrFileInfo = CdrFileInfoUtil.GetCdrFileInfo(filePath);
        }
        catch (Exception ex)
        {
            // After this catch, cdrFileInfo is still null, so the null branch below also logs.
            SilverLog.WriteSystemLog(SilverLogLevel.warn, "解析获取CDR文件信息失败 Ex " + ex.Message, currUn, 65);
            CannotCvt(CvtState.FileError, "文件出错无法转换");
        }
        if(cdrFileInfo == null)
        {
            SilverLog.WriteSystemLog(SilverLogLevel.warn, "解析到的CDR文件信息为空 filePath ", currUn, 71);
        }
        else
        {
            this.CdrFileVersion = cdrFileInfo.GetCdrFileVersion();
            this.CdrFileThumbnail = cdrFileInfo.thumbnail;
            // The font check runs on a thread-pool thread and is not awaited. It only starts when
            // the file info was parsed.
            Task.Run(()=> CheckLackFonts());
            
        }
        // The version is empty when parsing failed or when GetCdrFileVersion gave nothing; the
        // label then reads "unknown version file".
        if (string.IsNullOrEmpty(this.CdrFileVersion))
        {
            this.CdrFileVersion = "未知版本文件";
        }
        // The return value is ignored here; only the state matters. For example, a 12 MB file ends
        // in the orange "cannot convert" state.
        CheckCanCvt(filePath);
    }

    /// <summary>
    /// Despite the name, this sets the success state: green text, the open panel visible, and
    /// CvtState.Success. The argument becomes the detail line, such as "no conversion needed for
    /// this version".
    /// </summary>
    private void ReadyCvt(string errInfo)
    {
        this.StateText = "转换成功";
        this.ErrInfo = errInfo;
        this.StateTextColor = Colors.Green;
        this.OperatePanelVisibility = Visibility.Visible;
        this.CdrFileCvtState = CvtState.Success;
    }

    /// <summary>
    /// Initial waiting state. Its CvtState.Ready is what IsCvtStateSet tests against.
    /// </summary>
    private void ReadyCvt()
    {
        this.StateText = "等待转换";
        this.ErrInfo = string.Empty;
        this.StateTextColor = Colors.CornflowerBlue;
        this.OperatePanelVisibility = Visibility.Collapsed;
        this.CdrFileCvtState = CvtState.Ready;
    }

    /// <summary>
    /// Red error state. The caller picks the CvtState, which is Error or DataExceedingLimit.
    /// </summary>
    private void ErrCvt(CvtState state, string errInfo)
    {
        this.ErrInfo = errInfo;
        this.StateText = "转换出错";
        this.StateTextColor = Colors.Red;
        this.OperatePanelVisibility = Visibility.Collapsed;
        this.CdrFileCvtState = state;
    }

    /// <summary>
    /// Orange state for files that cannot be converted at all, for example on a parse failure or
    /// when the file is too large.
    /// </summary>
    private void CannotCvt(CvtState state, string errInfo)
    {
        this.ErrInfo = errInfo;
        this.StateText = "无法转换";
        this.StateTextColor = Colors.Orange;
        this.OperatePanelVisibility = Visibility.Collapsed;
        this.CdrFileCvtState = state;
    }

    /// <summary>
    /// Shows "can convert" but stores WorkingProgress, the same CvtState as SetCheckingState.
    /// CheckCvtVersionAsync calls it first, so every exit path there replaces it.
    /// </summary>
    private void CanCvt()
    {
        this.StateText = "可以转换";
        this.ErrInfo = "点击“开始转换”按钮开始";
        this.StateTextColor = Colors.CornflowerBlue;
        this.OperatePanelVisibility = Visibility.Collapsed;
        this.CdrFileCvtState = CvtState.WorkingProgress;
    }

    /// <summary>
    /// Public so the owner can mark the item as in progress before conversion starts.
    /// </summary>
    public void SetCheckingState()
    {
        this.StateText = "正在转换";
        this.ErrInfo = "请耐心等待";
        this.StateTextColor = Colors.CornflowerBlue;
        this.OperatePanelVisibility = Visibility.Collapsed;
        this.CdrFileCvtState = CvtState.WorkingProgress;
    }


    #region Model Utils
    //==============================================================================================

    private void OpenOriFileByLocal()
    {
        ExplorerUtil.RevealInExplorer(CdrFilePath);
    }
    private void OpenResFileByCdr()
    {
        // File.Exists is false for a null or empty path, so nothing opens before a result exists.
        if (!File.Exists(ResCdrFilePath))
        {
            return;
        }
        if (AttachBridge.CdrApplication == null)
        {
            // Without an attached application, this asks the locator for a connected instance and
            // opens the file on a thread-pool thread. If cdr is null, nothing is opened.
            var cdr = LordaFen.Common.CdrServiceLocator.RequireConnected();
            Task.Run(() => cdr?.OpenDocument(ResCdrFilePath));
            return;
        }
        AttachBridge.CdrApplication.OpenDocument(ResCdrFilePath);
    }
    private void OpenResFileByLocal()
    {
        ExplorerUtil.RevealInExplorer(ResCdrFilePath);
    }

    #endregion

    #region Model Actions
    //==============================================================================================

    /// <summary>
    /// 启动转换
    /// </summary>
    public void StartConversion()
    {
        // Only invokes the finished handlers, on a thread-pool thread. Whatever conversion happens
        // is up to those handlers.
        Task.Run(RaiseFinishedAsync);
    }

    /// <summary>
    /// 自动另存
    /// </summary>
    private void AutoSave()
    {
        // Used when the target version is not older than the source. The original file counts as
        // the result, either in place or as a copy, depending on CopyNotCvtFilesToResFolder.
        CdrFileCvtSettingsModel cfcModel = SettingsStore.LoadSettings();
        if (cfcModel.CopyNotCvtFilesToResFolder)
        {
            string saveFolder = cfcModel.SaveResFilePath;
            // The save folder comes from the settings path, is replaced by the source file's
            // folder when both should match, and then gets a yyyy-MM-dd subfolder when date
            // folders are on.
            if (cfcModel.ResAndOriFileSameFolder)
            {
                saveFolder = Path.GetDirectoryName(CdrFilePath);
            }
            if (cfcModel.AutoCreateDateFolder)
            {
                saveFolder = Path.Combine(saveFolder, DateTime.Today.ToString("yyyy-MM-dd"));
            }
            if (!Directory.Exists(saveFolder))
            {
                try
                {
                    Directory.CreateDirectory(saveFolder);
                }
                catch (Exception ex)
                {
                    SilverLog.WriteSystemLog(SilverLogLevel.Error, "另存上层目录失败 " + ex.Message, currUn, 209);
                    ErrCvt(CvtState.Error, "另存失败");
                    return;
                }

            }

            string fileName = Path.GetFileNameWithoutExtension(CdrFilePath);
            string fileExt = Path.GetExtension(CdrFilePath);
            // The source version name is used here, because the file is not converted.
            string fileVer = cdrFileInfo.CdrVer.CdrVersionName;
            // For example, "logo.cdr" with version name V becomes "logo-sgLit-V.cdr".
            string tofilepath = Path.Combine(saveFolder, fileName + "-sgLit-" + fileVer + fileExt);
            if (File.Exists(tofilepath))
            {
                bool succeedDelFile = false;
                if (cfcModel.OverwriteFile)
                {
                    try
                    {
                        File.Delete(tofilepath);
                        succeedDelFile = true;
                    }
                    catch (Exception ex)
                    {
                        SilverLog.WriteSystemLog(SilverLogLevel.Info, ex.Message, currUn, 233);
                    }
                }
                // If overwriting is off or the delete failed, this tries "logo-V（sv - cdr -
                // 1）.cdr", then 2, 3 and so on until no file of that name exists.
                if (!succeedDelFile)
                {
                    int tryCount = 1;
                    while (File.Exists(tofilepath))
                    {
                        tofilepath = Path.Combine(saveFolder, string.Format("{0}-{1}（sv - cdr - {2}）{3}", fileName, fileVer, tryCount, fileExt));
                        tryCount++;
                    }
                }
            }
            // The result path is recorded before the copy, so it is set even if File.Copy throws.
            this.ResCdrFilePath = tofilepath;
            File.Copy(this.CdrFilePath, tofilepath);
        }
        else
        {
            this.ResCdrFilePath = CdrFilePath;
        }
    }

    /// <summary>
    /// 检查目标版本并转换
    /// </summary>
    /// <param name="cdrVersion">目标版本</param>
    public async Task CheckCvtVersionAsync(CdrVersion cdrVersion)
    {
        // The in-progress state is set first, so each return below leaves a final state.
        CanCvt();
        if (cdrFileInfo == null || cdrFileInfo.CdrVer == null)
        {
            ErrCvt(CvtState.Error, "未能读取文件信息");
            return;
        }
        // Repeats the existence and size check, using the file name stored in the parsed info.
        if (!CheckCanCvt(cdrFileInfo.FileName))
        {
            return;
        }
        // Only major numbers are compared. For example, target 20 with source 18 just saves a
        // copy, while target 17 with source 22 goes to the server.
        if (cdrFileInfo != null && cdrVersion.CdrVersionMajor >= cdrFileInfo.CdrVer.CdrVersionMajor)
        {
            ReadyCvt("当前版本无需转换");
            AutoSave();
            return;
        }
        // The upload runs synchronously inside this async method. An empty object name means the
        // upload failed.
        string objectName = HttpPostStreamToOSS(CdrFilePath);
        if (string.IsNullOrEmpty(objectName))
        {
            ErrCvt(CvtState.DataExceedingLimit, "上传文件失败");
            return;
        }
        // Sends {"command":"CdrVersionCvt","data":{"objectName","targetVersion","sourceVersion"}}
        // with both versions as major numbers.
        string requestJson = JsonConvert.SerializeObject(new
        {
            command = "CdrVersionCvt",
            data = new { objectName = objectName, targetVersion = cdrVersion.CdrVersionMajor, sourceVersion = cdrFileInfo.CdrVer.CdrVersionMajor },
        });
        SilverLog.WriteSystemLog(SilverLogLevel.Info, "转换请求参数 " + requestJson, currUn, 297);
        try
        {
            // The POST is synchronous. Any exception while the reply is handled, such as a reply
            // without a data object, also lands in the catch below.
            string result = HttpUtils.Post("https://cdr-cvt.example/api/convert", requestJson);
            GetTargetVersionFileAsync(result, cdrVersion);
        }
        catch (Exception ex)
        {
            ErrCvt(CvtState.DataExceedingLimit, "网络请求失败");
            SilverLog.WriteSystemLog(SilverLogLevel.Error, ex.Message, currUn, 309);
        }
    }

    /// <summary>
    /// True once any state other than the initial waiting one has been set, including success,
    /// error and in progress.
    /// </summary>
    public bool IsCvtStateSet()
    {
        return CdrFileCvtState != CvtState.Ready;
    }

    /// <summary>
    /// 检查文件是否存在且不超过大小限制
    /// </summary>
    private bool CheckCanCvt(string filePath)
    {
        // The limit is 10 * 1024 * 1024 = 10,485,760 bytes, and a file of exactly that size
        // passes. A missing file gives the red error; an oversized one gives the orange
        // cannot-convert state.
        FileInfo fileInfo = new FileInfo(filePath);
        if (fileInfo.Exists)
        {
            if (fileInfo.Length > 10 * 1024 * 1024L)
            {
                CannotCvt(CvtState.Error, string.Format("文件大于{0}M无法转换", 10));
                return false;
            }
        }
        else
        {
            ErrCvt(CvtState.Error, "文件不存在");
            return false;
        }
        return true;
    }


    /// <summary>
    /// 获取目标版本的文件
    /// </summary>
    /// <param name="result">网络返回的字符串</param>
    /// <param name="targetVersion">目标版本</param>
    private void GetTargetVersionFileAsync(string result, CdrVersion targetVersion)
    {
        // Despite the name, this runs synchronously on the caller's thread.
        string fileFolderPath;
        string filePath;
        string fileName;
        string fileExt;
        string fileVer;
        CdrFileCvtSettingsModel cfcModel = SettingsStore.LoadSettings();
        #region 保存文件
        // Chooses the folder the same way as AutoSave and creates it before the reply is checked,
        // so the folder can exist even when the download fails.
        fileFolderPath = cfcModel.SaveResFilePath;
        if (cfcModel.ResAndOriFileSameFolder)
        {
            fileFolderPath = Path.GetDirectoryName(CdrFilePath);
        }
        if (cfcModel.AutoCreateDateFolder)
        {
            fileFolderPath = Path.Combine(fileFolderPath, DateTime.Today.ToString("yyyy-MM-dd"));
        }
        if (!Directory.Exists(fileFolderPath))
        {
            try
            {
                Directory.CreateDirectory(fileFolderPath);
            }
            catch (Exception ex)
            {
                SilverLog.WriteSystemLog(SilverLogLevel.Error, "另存上层目录失败 " + ex.Message, currUn, 366);
                ErrCvt(CvtState.Error, "另存失败");
                return;
            }
        }

        SilverLog.WriteSystemLog(SilverLogLevel.Info, "临时文件路径 JSONResult " + result, currUn, 372);
        // An empty reply is treated as an expired temporary file.
        if (string.IsNullOrEmpty(result))
        {
            ErrCvt(CvtState.DataExceedingLimit, "临时文件失效");
            return;
        }
        JObject responseObj = null;
        try
        {
            responseObj = JObject.Parse(result);
        }
        catch (Exception ex)
        {
            ErrCvt(CvtState.Error, "网络转换出错");
            SilverLog.WriteSystemLog(SilverLogLevel.Info, "解析转换返回的数据出错，返回的结果为：" + result + " Ex " + ex.Message, currUn, 387);
            return;
        }

        if (responseObj == null)
        {
            ErrCvt(CvtState.DataExceedingLimit, "临时文件失效 临时文件路径 JSONResult " + result);
            return;
        }
        // The download URL value is passed to GetObjectFromOSS as an object key in the bucket, not
        // fetched as a web address.
        string fileDownUrl = (string)responseObj["data"]["fileDownUrl"];

        
        fileName = Path.GetFileNameWithoutExtension(CdrFilePath);
        fileExt = Path.GetExtension(CdrFilePath);
        fileVer = targetVersion.CdrVersionName;
        // The target version name is used, so the output is named for the version it was converted
        // to.
        filePath = Path.Combine(fileFolderPath, fileName + "-sgLit-" + fileVer + fileExt);
        if (File.Exists(filePath))
        {
            bool succeedDelFile = false;
            if (cfcModel.OverwriteFile)
            {
                try
                {
                    File.Delete(filePath);
                    succeedDelFile = true;
                }
                catch (Exception ex)
                {
                    SilverLog.WriteSystemLog(SilverLogLevel.Info, ex.Message, currUn, 415);
                }
            }
            if (!succeedDelFile)
            {
                int tryCount = 1;
                while (File.Exists(filePath))
                {
                    filePath = Path.Combine(fileFolderPath, string.Format("{0}-{1}（sv - cdr - {2}）{3}", fileName, fileVer, tryCount, fileExt));
                    tryCount++;
                }
            }
        }
        // ResCdrFilePath changes only after a successful download, so an earlier result path stays
        // on failure.
        bool succeed = GetObjectFromOSS(fileDownUrl, filePath);
        if (!succeed)
        {
            ErrCvt(CvtState.DataExceedingLimit, "转换结果传递失败 请过段时间再次尝试转换");
            return;
        }
        this.ResCdrFilePath = filePath;
        ReadyCvt("转换成功");
        #endregion
    }
    #endregion

    #region Properties
    //==============================================================================================

    /// <summary>
    /// Cdr文件路径
    /// </summary>
    public string CdrFilePath { get => cdrFilePath; private set { cdrFilePath = value; RaisePropertyChanged("CdrFilePath"); } }

    /// <summary>
    /// Cdr文件名
    /// </summary>
    public string CdrFileName { get => cdrFileName; private set { cdrFileName = value; RaisePropertyChanged("CdrFileName"); } }

    /// <summary>
    /// Cdr文件版本
    /// </summary>
    public string CdrFileVersion { get => cdrFileVersion; private set { cdrFileVersion = value; RaisePropertyChanged("CdrFileVersion"); } }

    /// <summary>
    /// Cdr文件缩略图
    /// </summary>
    public BitmapSource CdrFileThumbnail { get => cdrFileThumbnail; private set { cdrFileThumbnail = value; RaisePropertyChanged("CdrFileThumbnail"); } }

    /// <summary>
    /// Cdr文件转换结果路径
    /// </summary>
    public string ResCdrFilePath { get => resCdrFilePath; private set { resCdrFilePath = value; RaisePropertyChanged("ResCdrFilePath"); } }

    /// <summary>
    /// 是否被选中
    /// </summary>
    public bool IsChecked { get => isChecked; set { isChecked = value; RaisePropertyChanged("IsChecked"); } }

    /// <summary>
    /// 是否转换
    /// </summary>
    public bool IsCvt { get => isCvt; set { isCvt = value; RaisePropertyChanged("IsCvt"); } }

    /// <summary>
    /// 状态文本
    /// </summary>
    public string StateText { get => stateText; private set { stateText = value; RaisePropertyChanged("StateText"); } }

    /// <summary>
    /// 错误信息
    /// </summary>
    public string ErrInfo { get => errInfo; private set { errInfo = value; RaisePropertyChanged("ErrInfo"); } }

    /// <summary>
    /// 状态文本颜色
    /// </summary>
    public System.Windows.Media.Color StateTextColor { get => stateTextColor; set { stateTextColor = value; RaisePropertyChanged("StateTextColor"); } }

    /// <summary>
    /// 操作栏是否可见
    /// </summary>
    public Visibility OperatePanelVisibility { get => operatePanelVisibility; private set { operatePanelVisibility = value; RaisePropertyChanged("OperatePanelVisibility"); } }

    /// <summary>
    /// 事件
    /// </summary>
    public void AddFinishedHandler(FileFinishedCvtHandler handler)
    {
        // The same handler added twice is invoked twice.
        operationCompleted += handler;
    }

    public void RemoveFinishedHandler(FileFinishedCvtHandler handler)
    {
        operationCompleted -= handler;
    }

    /// <summary>
    /// Handlers run synchronously, one after another, with this item as the sender and empty
    /// EventArgs.
    /// </summary>
    private async Task RaiseFinishedAsync()
    {
        operationCompleted?.Invoke(this, new EventArgs());
    }

    /// <summary>
    /// 开始转换
    /// </summary>
    public RelayCommand StartCvtCommand { get; private set; }

    /// <summary>
    /// 打开转换后的文件
    /// </summary>
    public RelayCommand OpenResFileLocalCommand { get; private set; }

    /// <summary>
    /// 打开转换后的文件（在CorelDraw中）
    /// </summary>
    public RelayCommand OpenResFileByCdrCommand { get; private set; }

    /// <summary>
    /// 打开原始文件
    /// </summary>
    public RelayCommand OpenOriFileLocalCommand { get; private set; }

    /// <summary>
    /// Cdr文件转换状态
    /// </summary>
    public CvtState CdrFileCvtState { get => cdrFileCvtState; private set => cdrFileCvtState = value; }

    #endregion

    #region WEB亚历山大
    private static string HttpPostStreamToOSS(string localFilePath)
    {
        string endpoint = "http://oss-cn-chengdu.aliyuncs.com";
        // 阿里云账号AccessKey拥有所有API的访问权限，风险很高。强烈建议您创建并使用RAM账号进行API访问或日常运维，请登录RAM控制台创建RAM账号。
        // Accesskeys 管理
        string accessKeyId = "YOUR_ACCESS_KEY_ID";
        string accessKeySecret = "YOUR_ACCESS_KEY_SECRET";
        string bucketName = "drareria-cdr-cvt";
        // The key is today's date as yyyy-MM-dd, a slash, the current UTC tick count and the
        // source extension. Because the ticks differ per upload, uploads do not overwrite each
        // other.
        string objectName = DateTime.Today.ToString("yyyy-MM-dd")
                            + "/"
                            + DateTime.UtcNow.Ticks
                            + Path.GetExtension(localFilePath);
        // 创建OssClient实例。
        var client = new OssClient(endpoint, accessKeyId, accessKeySecret);
        try
        {
            // 上传文件。

            client.PutObject(bucketName, objectName, localFilePath);
            return objectName;
        }
        catch (Exception ex)
        {
            // Shows a message box on whatever thread is running, then falls through to return an
            // empty string, which the caller reports as an upload failure.
            System.Windows.MessageBox.Show("HTTP上传文件失败" + ex.Message);
            SilverLog.WriteSystemLog(SilverLogLevel.Error, "HTTP上传文件失败" + ex.Message, currUn, 586);
        }
        return string.Empty;
    }

    /// <summary>
    /// 从阿里云下载文件
    /// </summary>
    /// <param name="objfilename">不能有 "/" 开头</param>
    /// <param name="localfilename"></param>
    private static bool GetObjectFromOSS(string objfilename, string localfilename)
    {
        string endpoint = "http://oss-cn-chengdu.aliyuncs.com";
        // 阿里云账号AccessKey拥有所有API的访问权限，风险很高。强烈建议您创建并使用RAM账号进行API访问或日常运维，请登录RAM控制台创建RAM账号。
        // Accesskeys 管理
        string accessKeyId = "YOUR_ACCESS_KEY_ID";
        string accessKeySecret = "YOUR_ACCESS_KEY_SECRET";
        string bucketName = "drareria-cdr-cvt";
        string objectName = objfilename;
        string downloadFilePath = localfilename;
        // 创建OssClient实例。
        var client = new OssClient(endpoint, accessKeyId, accessKeySecret);
        // 指定Region。
        client.SetRegion("cn-chengdu");
        try
        {                
            // The object content is streamed to disk in 1024-byte chunks until Read returns 0.
            using (var ossObject = client.GetObject(bucketName, objectName))
            {
                using (var requestStream = ossObject.Content)
                {
                    byte[] buf = new byte[1024];
                    // OpenOrCreate opens an existing file without truncating it. The caller has
                    // already chosen a name with no existing file, or deleted the old one.
                    using (var fs = File.Open(downloadFilePath, FileMode.OpenOrCreate))
                    {
                        var len = 0;
                        // 通过输入流将文件的内容读取到文件或者内存中。
                        while ((len = requestStream.Read(buf, 0, 1024)) != 0)
                        {
                            fs.Write(buf, 0, len);
                        }
                        fs.Close();
                    }
                }
            }
            Console.WriteLine("Get object succeeded");
            return true;
        }
        catch (Exception ex)
        {
            // Failures are written only to the console. The caller sees just the false result.
            Console.WriteLine("Get object failed. {0}", ex.Message);
            return false;
        }
    }
    #endregion

    private void CheckLackFonts()
    {
        // Runs on a thread-pool thread started in the constructor, and only when cdrFileInfo was
        // parsed.
        GetInfoUtil.CheckLackFonts(this.cdrFileInfo.fonts);
    }
}
