/*
 * Runs ModelDownloadJob against a ManifestServer in three ways: a full install, a checksum
 * failure, and a pause and resume during the model download. Each test checks the job's final
 * state, the installed record and whether the engine became available.
 */
using Heirloom.Core.Delivery;
using Heirloom.Core.Jobs;
using Heirloom.Core.Ocr;

namespace Heirloom.Core.Tests;

public class ModelDownloadJobTests
{
    [Fact]
    public async Task The_job_installs_the_handwriting_reader_from_the_manifest()
    {
        using var root = new TestRoot();
        await using var server = await ManifestServer.StartAsync();
        using var engine = new HandwritingOcrEngine(new HandwritingSettings());
        // App version 0.1.0 equals the served manifest's MinAppVersion, so the manifest passes the
        // version check.
        var job = new ModelDownloadJob(engine, "0.1.0");

        await job.StartAsync();

        // job.Error is the failure message, so a failed job reports why.
        Assert.True(job.State == JobState.Done, job.Error);
        // LastSource is the manifest URL's host here, showing the served manifest was used and not
        // the built-in one.
        Assert.Equal("localhost", ManifestClient.LastSource);
        var installed = ModelDownloadJob.ReadInstalled()!;
        Assert.Equal(("test", "test-pack"), (installed.Revision, installed.PackId));
        Assert.Equal(server["gemma.gguf"], File.ReadAllBytes(installed.ModelPath));
        Assert.Equal(server["mmproj.gguf"], File.ReadAllBytes(installed.MmprojPath));
        Assert.Equal("server", File.ReadAllText(installed.CliPath));
        // The runtime's server executable is expected at RuntimeDir/RuntimeId/llama-server.exe.
        Assert.Equal(Path.Combine(HeirloomPaths.RuntimeDir, installed.RuntimeId, "llama-server.exe"), installed.CliPath);
        Assert.True(engine.IsAvailable);
        // The job writes the installed paths into the engine's own settings, so the same engine
        // instance becomes available without being rebuilt.
        Assert.Equal((installed.CliPath, installed.ModelPath), (engine.Settings.CliPath, engine.Settings.ModelPath));
    }

    [Fact]
    public async Task A_file_that_fails_its_checksum_fails_the_job_and_is_thrown_away()
    {
        using var root = new TestRoot();
        await using var server = await ManifestServer.StartAsync(wrongModelChecksum: true);
        using var engine = new HandwritingOcrEngine(new HandwritingSettings());
        var job = new ModelDownloadJob(engine, "0.1.0");

        await job.StartAsync();

        Assert.Equal(JobState.Failed, job.State);
        Assert.Contains("didn't match its checksum", job.Error);
        // After a checksum failure no *.partial file may remain anywhere under the data root.
        Assert.Empty(Directory.EnumerateFiles(HeirloomPaths.DataRoot, "*.partial", SearchOption.AllDirectories));
        Assert.False(engine.IsAvailable);
    }

    [Fact]
    public async Task A_download_paused_and_resumed_still_ends_done()
    {
        using var root = new TestRoot();
        await using var server = await ManifestServer.StartAsync();
        using var engine = new HandwritingOcrEngine(new HandwritingSettings());
        var job = new ModelDownloadJob(engine, "0.1.0");
        var states = new List<JobState>();
        var asked = false;
        // Changed can fire many times. The asked flag sends Pause only once, on the first message
        // about the language model, and the states check reacts to the first Paused state only.
        job.Changed += () =>
        {
            if (!asked && job.Message.StartsWith("language model"))
            {
                asked = true;
                job.Pause();
            }
            if (job.State == JobState.Paused && !states.Contains(JobState.Paused))
            {
                states.Add(JobState.Paused);
                Assert.True(job.PauseRequested);
                // Resume runs on another task after 200 ms, so the handler returns without waiting
                // for it.
                Task.Run(async () => { await Task.Delay(200); job.Resume(); });
            }
        };

        await job.StartAsync();

        Assert.True(job.State == JobState.Done, job.Error);
        // Only one Paused entry can ever be added, so this proves that a pause was observed.
        Assert.Equal([JobState.Paused], states);
        // The model file must still match byte for byte after the interruption.
        Assert.Equal(server["gemma.gguf"], File.ReadAllBytes(ModelDownloadJob.ReadInstalled()!.ModelPath));
    }
}
