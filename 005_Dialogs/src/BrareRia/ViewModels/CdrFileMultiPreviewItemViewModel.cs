/*
 * Represents one file tile in a multi-file CDR preview. The constructor reads the file's details
 * once through CdrFileInfoUtil, filling the thumbnail, version name and font list, and falls back
 * to a bundled icon when no thumbnail is obtained. It colors the version text red when no details
 * could be read, and blue when some installed CDR's major version is at least the file's. Its
 * commands open the file with its associated application, reveal it in Explorer, or raise an event
 * that asks a subscriber to show this file on its own.
 */
using Prism.Commands;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;

using SilverUtil.Models;
using LordaFen.Utils;
using System.Diagnostics;
using Prism.Mvvm;

namespace BrareRia.ViewModels
{
    internal sealed class CdrFileMultiPreviewItemViewModel : BindableBase
    {
        #region プロパティ
        /// <summary>
        /// CdrFileInfoのオブジェクト
        /// </summary>
        private SilverUtil.Models.CdrFileInfo _xml;

        /// <summary>
        /// 対象ファイルのパス
        /// </summary>
        private string _filePath;

        /// <summary>
        /// インストール済みのCDR一覧
        /// </summary>
        private readonly List<InstalledCdrInfo> _installedCdrList;

        /// <summary>
        /// 単一ファイル表示のイベントハンドラ
        /// </summary>
        private event StatusChangedHandler _showSingleHandler;

        /// <summary>
        /// サムネイル用のImageSource
        /// </summary>
        private BitmapSource _cdrThumbnail;
        /// <summary>
        /// Bound image for the tile; after construction it holds either the file's thumbnail or the
        /// fallback icon.
        /// </summary>
        public BitmapSource CdrThumbnail
        {
            get { return _cdrThumbnail; }
            private set
            {
                _cdrThumbnail = value;
                RaisePropertyChanged("CdrThumbnail");
            }
        }

        /// <summary>
        /// CDRのファイル名
        /// </summary>
        private string _fileName;
        public string FileName
        {
            get { return _fileName; }
            set
            {
                _fileName = value;
                RaisePropertyChanged("FileName");
            }
        }

        /// <summary>
        /// CDRのバージョン
        /// </summary>
        private string _cdrVer;
        public string CdrVer
        {
            get { return _cdrVer; }
            private set
            {
                _cdrVer = value;
                RaisePropertyChanged("CdrVer");
            }
        }

        /// <summary>
        /// CDRのフォント一覧
        /// </summary>
        private List<string> _fonts = new List<string>();
        /// <summary>
        /// Assigning a new list does not raise a change notification.
        /// </summary>
        public List<string> Fonts
        {
            get { return _fonts; }
            set { _fonts = value; }
        }

        /// <summary>
        /// バージョン表示の文字色
        /// </summary>
        private string _versionTextColor;
        public string VersionTextColor
        {
            get { return _versionTextColor; }
            set
            {
                _versionTextColor = value;
                RaisePropertyChanged("VersionTextColor");
            }
        }
        #endregion


        #region コマンド
        /// <summary>
        /// 単一ファイルを表示するコマンド
        /// </summary>
        public DelegateCommand<Window> ShowSingleItemCommand { get; private set; }

        /// <summary>
        /// このファイルを既定のアプリで開くコマンド
        /// </summary>
        public DelegateCommand OpenFileByDefaultCommand { get; private set; }

        /// <summary>
        /// エクスプローラーでファイルの場所を表示するコマンド
        /// </summary>
        public DelegateCommand OpenFileInExplorerCommand { get; private set; }
        #endregion


        /// <summary>
        /// All details are read here once; nothing re-reads the file later.
        /// </summary>
        public CdrFileMultiPreviewItemViewModel(string file, List<InstalledCdrInfo> installedCdrList)
        {
            _filePath = file;
            _installedCdrList = installedCdrList;

            // The file name comes from the path alone, so it is shown even when reading the file
            // fails.
            FileName = System.IO.Path.GetFileName(_filePath);
            try
            {
                // Any exception while reading leaves whatever was already set; if the call itself
                // throws, _xml stays null and the file is treated below as not being a CDR.
                _xml = CdrFileInfoUtil.GetCdrFileInfo(file);

                if (_xml != null)
                {
                    CdrThumbnail = _xml.thumbnail;
                    CdrVer = _xml.CdrVer.CdrVersionName;
                    Fonts = _xml.fonts;
                }
            }
            catch (Exception)
            {
            }

            //アイコン画像がなかったら、既定の画像を使う
            if (CdrThumbnail == null)
            {
                // Used when reading failed or returned no thumbnail.
                CdrThumbnail = new BitmapImage(new Uri(@"pack://application:,,,/BrareRia;component/Resources/icon_undefined.png"));
            }

            // Without details the version text is replaced by a fixed notice in red; if the
            // installed list or the version is missing, the color is left unset.
            if (_xml == null)
            {
                CdrVer = "CDRファイルではありませんXX";
                VersionTextColor = "#FF0000";
            }
            else if (installedCdrList != null && _xml.CdrVer != null)
            {
                bool temp = false;
                foreach (InstalledCdrInfo obj in installedCdrList)
                {
                    // One installed CDR whose major version is equal to or higher than the file's
                    // is enough; for example, a file at major 24 is blue if any installed entry
                    // has 24 or above.
                    if (obj.CdrVersionMajor >= this._xml.CdrVer.CdrVersionMajor)
                    {
                        temp = true;
                        break;
                    }
                }

                //インストール済みのCDRで開けるバージョンかどうかで色を変える
                if (temp)
                {
                    VersionTextColor = "#0000FF";
                }
                else
                {
                    // Writes the field directly, so no change notification is raised for this
                    // color.
                    _versionTextColor = ResourceStrings.fqv(-1226052193);
                }
            }

            // Commands are created after the details are read, and none of them have a CanExecute
            // check.
            ShowSingleItemCommand = new DelegateCommand<Window>(ShowSingleItemCommand_);
            OpenFileByDefaultCommand = new DelegateCommand(OpenFileByDefaultCommand_);
            OpenFileInExplorerCommand = new DelegateCommand(OpenFileInExplorerCommand_);
        }


        /// <summary>
        /// ダブルクリックされたときの処理
        /// </summary>
        /// <param name="win">タップされたWindow</param>
        private void ShowSingleItemCommand_(Window win)
        {
            //ここではイベントを発行するだけ
            if (_showSingleHandler != null)
            {
                //イベント発行
                var arg = new WindowEventArgs(win, _filePath);
                // The event arguments carry the window and this file's path, with this tile as the
                // sender; with no subscriber the command does nothing.
                _showSingleHandler(this, arg);
            }
        }

        /// <summary>
        /// このファイルを既定のアプリで開く
        /// </summary>
        private void OpenFileByDefaultCommand_()
        {
            try
            {
                ProcessStartInfo psInfo = new ProcessStartInfo(_filePath);
                // Shell execution lets Windows open the path with the application associated with
                // its extension.
                psInfo.UseShellExecute = true;
                Process.Start(psInfo);
            }
            catch (Exception e)
            {
                // Failures such as a missing file or no associated application are shown in a
                // message box instead of propagating.
                MessageBox.Show("既定のアプリでのファイルを開くのに失敗しました。\n" + e.Message);
            }
        }

        /// <summary>
        /// エクスプローラーでファイルの場所を表示する
        /// </summary>
        private void OpenFileInExplorerCommand_()
        {
            LordaFen.Utils.ExplorerUtil.RevealInExplorer(_filePath);
        }


        /// <summary>
        /// ビューに渡すイベントハンドラを登録する
        /// </summary>
        /// <param name="ms"></param>
        public void AddShowItemHandler(StatusChangedHandler ms)
        {
            // Subscribers receive the show-single request from ShowSingleItemCommand_; they are
            // removed with RemoveShowItemHandler.
            _showSingleHandler += ms;
        }

        public void RemoveShowItemHandler(StatusChangedHandler ms)
        {
            _showSingleHandler -= ms;
        }
    }
}
