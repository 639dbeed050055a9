namespace JalriVex.App.Services;

/// <summary>The four steps of installing an update, in order: download, save every open file, replace the
/// executable, relaunch. A save that fails stops the update before anything is replaced.</summary>
public sealed class UpdateInstallation
{
    public async Task RunAsync(Func<Task> download, Func<Func<bool>[]> saveAll, Action replace, Action relaunch)
    {
        await download();
        // Saves run in order and the first failure throws. Later saves are not attempted, and the
        // executable is never replaced after a failed save.
        foreach (var save in saveAll())
            if (!save())
                throw new InvalidOperationException("An open file could not be saved, so the update was not installed.");
        replace();
        relaunch();
    }
}
