/*
 * Persists a dictionary of install manifests, keyed by module id, as indented JSON in a BrareRia
 * folder under a root path read from the registry. Every public call takes one process-wide lock
 * and loads the file from disk. The mutators then apply their change and write the whole file
 * back, so within the process one read-modify-write finishes before the next begins. Nothing is
 * cached, so every call sees the current file.
 */
using BrareRia.Common;
using BrareRia.Models;
using Newtonsoft.Json;
using SilverUtil.SilverPathUtil;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// 模块本地记录文件：NodFile/BrareRia/Node.Modules.json。
/// </summary>
internal static class LocalModuleStore
{
    private const string FileName = "Node.Modules.json";

    private static readonly object Gate = new object();

    /// <summary>
    /// Returns a new object on each call; changes to it are kept only if it is passed to Save.
    /// </summary>
    public static LocalModuleData Load()
    {
        lock (Gate)
        {
            return LoadLocked();
        }
    }

    public static void Save(LocalModuleData data)
    {
        lock (Gate)
        {
            SaveLocked(data);
        }
    }

    public static InstallManifest GetModule(string moduleId)
    {
        lock (Gate)
        {
            InstallManifest info;
            return LoadLocked().Modules.TryGetValue(moduleId, out info) ? info : null;
        }
    }

    public static void SetModule(string moduleId, InstallManifest info)
    {
        lock (Gate)
        {
            LocalModuleData data = LoadLocked();
            data.Modules[moduleId] = info;
            SaveLocked(data);
        }
    }

    public static void RemoveModule(string moduleId)
    {
        lock (Gate)
        {
            LocalModuleData data = LoadLocked();
            data.Modules.Remove(moduleId);
            SaveLocked(data);
        }
    }

    public static void TouchUpdatedAt()
    {
        lock (Gate)
        {
            LocalModuleData data = LoadLocked();
            data.UpdatedAt = DateTime.UtcNow.ToString("O");
            SaveLocked(data);
        }
    }

    /// <summary>
    /// The updater runs inside the lock, between the load and the save. If it throws, the save is
    /// skipped and the file stays as it was.
    /// </summary>
    public static void Update(Action<LocalModuleData> updater)
    {
        lock (Gate)
        {
            LocalModuleData data = LoadLocked();
            updater(data);
            SaveLocked(data);
        }
    }

    /// <summary>
    /// A missing folder, a missing file, or JSON that deserializes to null all yield new empty data
    /// instead of an error. Malformed JSON still throws from the deserializer.
    /// </summary>
    private static LocalModuleData LoadLocked()
    {
        string dir = GetModuleDataDir();
        if (!Directory.Exists(dir))
            return NewModuleData();

        string path = Path.Combine(dir, FileName);
        if (!File.Exists(path))
            return NewModuleData();

        return JsonConvert.DeserializeObject<LocalModuleData>(File.ReadAllText(path, UTF8Encoding.UTF8))
               ?? NewModuleData();
    }

    private static void SaveLocked(LocalModuleData data)
    {
        string dir = GetModuleDataDir();
        if (!Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        string path = Path.Combine(dir, FileName);
        string json = JsonConvert.SerializeObject(data, Formatting.Indented);
        File.WriteAllText(path, json, UTF8Encoding.UTF8);
    }

    private static LocalModuleData NewModuleData()
    {
        return new LocalModuleData
        {
            UpdatedAt = DateTime.UtcNow.ToString("O"),
            Modules = new Dictionary<string, InstallManifest>()
        };
    }

    /// <summary>
    /// Throws InvalidOperationException when the registry gives no root path. Loading and saving
    /// both call this, so both fail before touching the disk.
    /// </summary>
    private static string GetModuleDataDir()
    {
        string rootPath = SilverRootPath.GetRootPathFromRegister();
        if (string.IsNullOrEmpty(rootPath))
            throw new InvalidOperationException("No Nod file root path found in Windows registry.");

        return Path.Combine(rootPath, "BrareRia");
    }
}
