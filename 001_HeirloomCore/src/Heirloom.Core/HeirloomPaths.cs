using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Heirloom.Core;

/// <summary>
/// The single data root for Kindred Ink on this machine — the catalog, generated
/// thumbnails, and downloaded AI models all live under one directory, so nothing
/// is scattered and a fresh run can reuse work already done.
/// Windows:  %LOCALAPPDATA%\KindredInk\        (falls back to the legacy Heirloom\)
/// macOS:    ~/Library/Application Support/KindredInk/
/// </summary>
public static class HeirloomPaths
{
    /// <summary>Resolved per platform; overridable with the KINDRED_DATA environment variable.</summary>
    public static string DataRoot { get; private set; } = ResolveDataRoot();

    /// <summary>
    /// Environment override wins (portable installs); otherwise the per-platform
    /// Application Support directory. If an existing Kindred Ink library sits at
    /// the legacy Heirloom location and no KindredInk one does, keep using it so
    /// the product rename doesn't strand someone's curated library.
    /// </summary>
    static string ResolveDataRoot()
    {
        var overrideRoot = Environment.GetEnvironmentVariable("KINDRED_DATA")
                        ?? Environment.GetEnvironmentVariable("HEIRLOOM_DATA");
        if (!string.IsNullOrWhiteSpace(overrideRoot))
            return Path.GetFullPath(overrideRoot);

        var appSupport = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var fresh  = Path.Combine(appSupport, "KindredInk");
        var legacy = Path.Combine(appSupport, "Heirloom");
        if (!Directory.Exists(fresh) && Directory.Exists(legacy)) return legacy;
        return fresh;
    }
    public static string CatalogFile => Path.Combine(DataRoot, "catalog.db");
    public static string ThumbnailDir => Path.Combine(DataRoot, "thumbs");
    public static string ModelDir => Path.Combine(DataRoot, "models");
    public static string RuntimeDir => Path.Combine(DataRoot, "runtime");
    /// <summary>Directory for persisted logs.</summary>
    public static string LogDir => Path.Combine(DataRoot, "logs");

    public static void UseRoot(string root) { DataRoot = root; EnsureCreated(); }

    public static void EnsureCreated()
    {
        Directory.CreateDirectory(DataRoot);
        Directory.CreateDirectory(ThumbnailDir);
        Directory.CreateDirectory(ModelDir);
        Directory.CreateDirectory(RuntimeDir);
        Directory.CreateDirectory(LogDir);
    }
}
