// The app's start, as a caller of Heirloom: open the archive, import a folder of scans and read
// them, search, export and back up. Windows only: WPF imaging, Windows OCR and the registry.
//
//   Heirloom.Example <folder of scans> <word to look for>
using Heirloom.Core;
using Heirloom.Core.Backup;
using Heirloom.Core.Catalog;
using Heirloom.Core.Diagnostics;
using Heirloom.Core.Export;
using Heirloom.Core.Export.Book;
using Heirloom.Core.Import;
using Heirloom.Core.Licensing;
using Heirloom.Core.Ocr;
using Heirloom.Ocr.Windows;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: Heirloom.Example <folder of scans> <word to look for>");
    return 2;
}
const string version = "0.1.0";

HeirloomPaths.EnsureCreated();
if (CrashReporter.Start(version) is { } previous) Console.WriteLine($"The last session ended badly; its report: {previous}");

// The write gate goes up before anything can write, a staged restore included.
using var license = LicenseService.CreateDefault();
LicenseAccess.CanWrite = () => license.State.CanWrite;
Console.WriteLine(license.State.Status);
if (BackupService.ApplyPendingRestore(version) is { } note) Console.WriteLine(note);

var catalog = new Catalog(HeirloomPaths.CatalogFile);
BackupService.AutoBackupIfDue(catalog, version);

using var handwriting = new HandwritingOcrEngine();
var pipeline = new ImportPipeline(catalog, new CompositeOcrEngine([new WindowsOcrEngine(), handwriting, new LocalVisionOcrEngine()]));
pipeline.Progress += p => Console.WriteLine($"{p.Phase} {p.Done}/{p.Total} {p.File} {p.Message}".TrimEnd());
pipeline.StartOcrWorker();
pipeline.EnqueuePending();
using var watcher = new FolderWatcher(pipeline);
watcher.Start();

IReadOnlyList<long> added = [];
try
{
    added = await pipeline.AddAsync([args[0]]);
}
catch (LicenseException ex)
{
    Console.WriteLine(ex.Message);
}
while (pipeline.QueuedForOcr > 0) await Task.Delay(500);

foreach (var hit in catalog.Search(args[1]))
    Console.WriteLine($"{hit.Item.DisplayTitle}: {hit.Snippet}");

var exports = Path.Combine(Path.GetDirectoryName(HeirloomPaths.DataRoot)!, "KindredInk exports");
Directory.CreateDirectory(exports);
var gedcom = Path.Combine(exports, "family.ged");
GedcomExporter.Export(catalog, gedcom);
Console.WriteLine($"GEDCOM: {gedcom}");
if (added.Count > 0)
{
    var book = Path.Combine(exports, "keepsake.pdf");
    var summary = KeepsakeBook.Make(catalog, added, new KeepsakeOptions(), book, KeepsakeImages.Load);
    Console.WriteLine($"Keepsake book ({summary.Pages} pages): {book}");
}
var backup = BackupService.Create(catalog, Path.Combine(exports, "archive" + BackupService.Extension), version, includeThumbnails: false);
Console.WriteLine($"Backup: {backup.Path}");

await pipeline.StopOcrWorkerAsync();
CrashReporter.Stop();
return 0;
