using Heirloom.Core;
using Heirloom.Core.Import;
using Heirloom.Core.Licensing;
using Heirloom.Core.Models;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Heirloom.Core.Tests;

/// <summary>A fresh data root for one test; puts the write gate back and removes the folder afterwards.</summary>
public sealed class TestRoot : IDisposable
{
    /// <summary>
    /// A new GUID per test, so roots never collide. Paths, the write gate and environment variables
    /// are static, which is why the assembly turns off parallel tests.
    /// </summary>
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "heirloom-test-" + Guid.NewGuid().ToString("N"));

    public TestRoot()
    {
        HeirloomPaths.UseRoot(Dir);
        LicenseAccess.CanWrite = null;
    }

    public Catalog.Catalog OpenCatalog() => new(HeirloomPaths.CatalogFile);

    /// <summary>Writes a file under the root and returns its full path.</summary>
    public string File(string relative, string content = "scan")
    {
        var path = Path.Combine(Dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, content);
        return path;
    }

    /// <summary>Writes a scan under the root and catalogues it with its hash and size, as an import would.</summary>
    public long AddScan(Catalog.Catalog catalog, string name, ItemKind kind = ItemKind.Unknown, OcrStatus status = OcrStatus.Pending)
    {
        var path = File(name, "scan of " + name);
        // The hash and size are taken from the file as written, as an import records them.
        return catalog.AddItem(new ArchiveItem
        {
            Path = path, FileName = Path.GetFileName(path), Kind = kind, OcrStatus = status,
            Sha256 = ImageTools.Sha256Of(path), FileSize = new FileInfo(path).Length
        });
    }

    public void Dispose()
    {
        LicenseAccess.CanWrite = null;
        // Pooled SQLite connections keep the catalog file open; clearing the pools lets the folder
        // be deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // Deletion is best effort; a leftover folder does not fail the test.
        try { Directory.Delete(Dir, recursive: true); } catch { }
    }
}
