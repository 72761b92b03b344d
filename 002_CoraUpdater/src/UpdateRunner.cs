/*
 * Updates the program: it downloads the latest installer, stops running copies of the main
 * program, starts the installer elevated, then ends this process. RunUpdate fixes that order, so
 * processes are killed only after the downloaded file is confirmed on disk. Each failure surfaces
 * as a SilverUtil exception for the caller to report. Version info is fetched once and cached, but
 * each path lookup builds a new SilverRootPath.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using SilverUtil;
using SilverUtil.Exceptions;
using SilverUtil.Models;
using SilverUtil.SilverPathUtil;
using SilverUtil.UI.Models;
using SilverUtil.UI.Views;

internal sealed partial class UpdateRunner
{
	/// <summary>
	/// Cached by GetVersionInfo, which fetches again only while this is still null.
	/// </summary>
	private CRSystemVersionInfo versionInfo;

	/// <summary>
	/// Overwritten with a new instance on each GetRootPath call.
	/// </summary>
	private SilverRootPath rootPath;

	public void RunUpdate()
	{
		DownloadInstaller();
		EnsureDownloadedFile("CoraSetup.exe");
		KillRunningProcesses();
		LaunchInstaller();
		// Reached only after the installer process started, and it closes the updater along with
		// its WPF window.
		Environment.Exit(0);
	}

	private void KillRunningProcesses()
	{
		List<Process> list = GetRunningProcesses();
		if (list.Count <= 0)
		{
			return;
		}
		foreach (Process item in list)
		{
			item.EnableRaisingEvents = true;
			item.Kill();
			// Waiting for each exit keeps the installer from starting while a matched process is
			// still alive.
			item.WaitForExit();
		}
	}

	private void LaunchInstaller()
	{
		string downloadCRUpdateFilePath = GetRootPath().GetDownloadCRUpdateFilePath();
		EnsureDownloadedFile("CoraSetup.exe");
		try
		{
			ProcessStartInfo startInfo = new ProcessStartInfo
			{
				FileName = downloadCRUpdateFilePath,
				WorkingDirectory = Path.GetDirectoryName(downloadCRUpdateFilePath),
				UseShellExecute = true,
				Verb = "runas"
			};
			// The runas verb with shell execute asks Windows for elevation, so the consent prompt
			// appears here.
			Process.Start(startInfo);
		}
		catch (Win32Exception ex)
		{
			// 1223 is ERROR_CANCELLED, returned when the user declines the elevation prompt.
			if (ex.NativeErrorCode == 1223)
			{
				throw new SilverEnvException("User Cancel. Please try again.");
			}
			throw new SilverEnvException(string.Format("Win32Exception NativeErrorCode={0}, Message: {1}, InstallPath: {2}", ex.NativeErrorCode, ex.Message, downloadCRUpdateFilePath));
		}
		catch (Exception ex2)
		{
			throw new SilverEnvException("Launch Exception: " + ex2.Message + ", FilePath=" + downloadCRUpdateFilePath);
		}
	}

	private void EnsureDownloadedFile(string target)
	{
		string downloadCRUpdateFilePath = GetRootPath().GetDownloadCRUpdateFilePath();
		if (!File.Exists(downloadCRUpdateFilePath))
		{
			throw new SilverNetWorkException("Cant start " + target + ", because downloaded file " + downloadCRUpdateFilePath + " not found.");
		}
	}

	private void DownloadInstaller()
	{
		DownloadState downloadState = new DownloadState();
		downloadState.completed = false;
		// Any earlier download is removed before a new one starts, and FileMode.Create below also
		// truncates the file.
		if (File.Exists(GetDownloadFilePath()))
		{
			File.Delete(GetDownloadFilePath());
		}
		CRSystemVersionInfo cRSystemVersionInfo = GetVersionInfo();
		// The v2 path is preferred; for example, if v2 is null or its path is empty, the top-level
		// download_brareria_path is used.
		string installerUrl = ((cRSystemVersionInfo != null) ? (cRSystemVersionInfo.v2?.download_brareria_path) : null);
		if (string.IsNullOrEmpty(installerUrl))
		{
			installerUrl = ((cRSystemVersionInfo != null) ? cRSystemVersionInfo.download_brareria_path : null);
		}
		if (string.IsNullOrEmpty(installerUrl))
		{
			throw new SilverNetWorkException("Cora Update Url is empty.");
		}
		DownloadInfo downloadInfo = new DownloadInfo
		{
			Url = installerUrl,
			FileStream = new FileStream(GetDownloadFilePath(), FileMode.Create)
		};
		ProcbarWin procbarWin = new ProcbarWin(downloadInfo);
		procbarWin.OnComplitedDownload += downloadState.OnDownloadCompleted;
		procbarWin.StartDownloadWhenContentRendered = true;
		// ShowDialog blocks until the progress window closes. The flag stays false unless the
		// subscribed completion handler changes it, so a window closed early makes the check below
		// throw.
		procbarWin.ShowDialog();
		if (!downloadState.completed)
		{
			throw new SilverNetWorkException("Cant start CRSetup, because download failed.");
		}
		EnsureDownloadedFile("CoraSetup.exe");
	}

	private List<Process> GetRunningProcesses()
	{
		List<Process> list = new List<Process>();
		string cRSystemProcessName = StaticNameManager.GetCRSystemProcessName();
		Process[] processes = Process.GetProcesses();
		foreach (Process process in processes)
		{
			// This is an exact, case-sensitive match on ProcessName, which omits the file
			// extension.
			if (process.ProcessName == cRSystemProcessName)
			{
				list.Add(process);
			}
		}
		return list;
	}

	private CRSystemVersionInfo GetVersionInfo()
	{
		if (versionInfo == null)
		{
			versionInfo = CRSystemVersionInfo.GetCRSystemVersionInfo();
		}
		if (versionInfo == null)
		{
			// A null result means the fetch failed, and it stops the update before any download or
			// kill.
			throw new SilverNetWorkException("Cant get CRSystemVersionInfo info, Please check out your Internet.");
		}
		return versionInfo;
	}

	private SilverRootPath GetRootPath()
	{
		rootPath = new SilverRootPath();
		return rootPath;
	}

	private string GetDownloadFilePath()
	{
		return GetRootPath().GetDownloadCRUpdateFilePath();
	}

	private sealed partial class DownloadState
	{
		public bool completed;
	}
}
