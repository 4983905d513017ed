/*
 * Hands a verified downloaded update to a separate updater process, then closes the app.
 * ConfirmAsync asks the user whether to update. ApplyAndRestartAsync asks again, validates the
 * package, and backs up the data. It then stages the updater and a job file in the download's
 * directory, waits for the updater's "ready" file, writes the authorization and last-attempt
 * markers, and shuts down. Both methods refuse while the main view model reports active work or
 * another GalveVex.App process is running. Outside Archive mode, the constructor reads the
 * previous attempt's result once.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using GalveVex.App.ViewModels;
using GalveVex.Core.Models;
using GalveVex.Core.Services;
using GalveVex.Core.Updates;
using GalveVex.Infrastructure.Updates;

namespace GalveVex.App.Services;

public sealed class DesktopUpdateInstaller : IUpdateInstaller
{
    private readonly IServiceProvider services;
    private readonly IWorkspaceBackupService backup;
    private readonly IApplicationPaths paths;
    /// <summary>
    /// Set only after the second prompt succeeds and cleared in the finally block, so a repeated
    /// call during a handoff is rejected.
    /// </summary>
    private bool _applying;
    public DesktopUpdateInstaller(IServiceProvider services, IWorkspaceBackupService backup, IApplicationPaths paths) { this.services = services; this.backup = backup; this.paths = paths; LastResultMessage = this.paths.Current.Mode == StorageMode.Archive ? null : ReadPreviousResult(); }

    public string? LastResultMessage { get; }

    public Task<bool> ConfirmAsync(UpdateInfo update)
    {
        AssertIdle();
        // An elevated process is refused outright, with a message asking the user to reopen the
        // app normally.
        using var identity = WindowsIdentity.GetCurrent(); if (new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) throw new InvalidOperationException("Feche o GalveVex e abra normalmente (sem Executar como administrador) antes de atualizar.");
        var result = System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow,
            $"Atualizar de {update.CurrentVersion} para {update.LatestVersion}?\n\nSalve os formulários e chamados antes de continuar. O GalveVex fará um backup dos dados salvos, fechará e abrirá novamente após a atualização.\n\n{(update.InstallMode == UpdateInstallMode.PerMachine ? "A instalação para todos os usuários pedirá autorização do Windows.\n\n" : "Não é necessário executar como administrador.\n\n")}Você pode cancelar o download. Depois de iniciar a instalação, aguarde sua conclusão.",
            "GalveVex — atualizar e reiniciar", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information, System.Windows.MessageBoxResult.No);
        // The dialog defaults to No, so closing it or pressing No both yield false.
        return Task.FromResult(result == System.Windows.MessageBoxResult.Yes);
    }
    public async Task ApplyAndRestartAsync(DownloadedUpdate downloaded, CancellationToken cancellationToken = default)
    {
        if (_applying) throw new InvalidOperationException("Já há uma atualização em preparação.");
        AssertIdle();
        if (System.Windows.Application.Current is not App app) throw new InvalidOperationException("Aplicativo indisponível.");
        var window = app.MainWindow;
        // Declining throws OperationCanceledException instead of returning, so the caller sees a
        // cancellation.
        if (System.Windows.MessageBox.Show(window, "O download foi verificado. Salve qualquer alteração feita enquanto ele era baixado.\n\nFechar, atualizar e reiniciar o GalveVex agora?", "GalveVex — pronto para atualizar", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes) throw new OperationCanceledException("Reinício adiado pelo usuário.");
        // Idleness is checked again because state can change while the prompt is open. The window
        // is disabled to block input during the handoff.
        AssertIdle(); _applying = true; window.IsEnabled = false; string? attemptDirectory = null;
        try
        {
            using var parent = Process.GetCurrentProcess();
            // The job carries this process's id with its UTC start time, plus the expected hash
            // and size. A null hash becomes an empty string.
            var job = new UpdateJob(parent.Id, parent.StartTime.ToUniversalTime().Ticks, AppContext.BaseDirectory, downloaded.Update.InstallMode, downloaded.Update.CurrentVersion, downloaded.Update.LatestVersion, downloaded.Update.Sha256 ?? "", downloaded.Update.SizeBytes);
            var directory = Path.GetDirectoryName(Path.GetFullPath(downloaded.InstallerPath))!;
            // Both guards are disposed when the try block ends, before any catch runs, which is
            // why the catch acquires its own.
            using var updateGuard = StagingDirectoryGuard.Acquire(directory);
            using var installationGuard = StagingDirectoryGuard.Acquire(job.InstallDirectory);
            UpdatePolicy.Validate(job, directory);
            // Set only after policy validation, so earlier failures leave no abort marker in an
            // unvalidated directory.
            attemptDirectory = directory;
            // The installer must sit directly in the staging directory under the name derived from
            // the job.
            if (!UpdatePolicy.SamePath(downloaded.InstallerPath, Path.Combine(directory, UpdatePolicy.PackageName(job)))) throw new InvalidDataException("Nome do instalador inesperado.");
            await using (var package = new FileStream(downloaded.InstallerPath, FileMode.Open, FileAccess.Read, FileShare.Read)) await UpdatePolicy.VerifyPackageAsync(package, job, cancellationToken);
            var helper = Path.Combine(AppContext.BaseDirectory, "GalveVex.Updater.exe");
            UpdatePolicy.RejectReparsePoints(helper);
            if (!File.Exists(helper)) throw new FileNotFoundException("O atualizador não está instalado. Instale a versão completa uma vez pelo site oficial.");
            // If a database exists it is exported. Otherwise any top-level file in the data
            // directory aborts the update, and an empty data directory only gets a note recording
            // that no data existed.
            if (File.Exists(paths.Current.DatabasePath))
            {
                await backup.ExportAsync(Path.Combine(directory, "backup-before-update.zip"), cancellationToken);
            }
            else
            {
                if (Directory.EnumerateFiles(paths.Current.DataDirectory, "*", SearchOption.TopDirectoryOnly).Any())
                    throw new InvalidOperationException("Há arquivos de dados, mas o banco não foi localizado. Faça um backup manual antes de atualizar.");
                await File.WriteAllTextAsync(Path.Combine(directory, "no-data-before-update.txt"), "Nenhum banco ou configuração existia antes desta atualização.", cancellationToken);
            }
            // This is the last explicit cancellation check. The wait loop below never observes the
            // token.
            cancellationToken.ThrowIfCancellationRequested();
            // Overwrite is false and job.json uses CreateNew, so a directory that already holds
            // either file makes the attempt fail.
            File.Copy(helper, Path.Combine(directory, "GalveVex.Updater.exe"), false);
            var jobPath = Path.Combine(directory, "job.json");
            await using (var stream = new FileStream(jobPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) await JsonSerializer.SerializeAsync(stream, job, cancellationToken: cancellationToken);
            // Runs the staged copy of the updater rather than the installed one. ArgumentList
            // passes the job path as a single quoted argument.
            var start = new ProcessStartInfo(Path.Combine(directory, "GalveVex.Updater.exe")) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = directory };
            start.ArgumentList.Add(jobPath);
            using var updater = Process.Start(start) ?? throw new InvalidOperationException("O atualizador não iniciou.");
            var ready = Path.Combine(directory, "ready");
            var watch = Stopwatch.StartNew();
            // Polls every 100 ms for the updater's "ready" file, which allows roughly 150 polls
            // before the 15-second limit.
            while (!File.Exists(ready))
            {
                if (updater.HasExited || watch.Elapsed > TimeSpan.FromSeconds(15)) throw new InvalidOperationException("O atualizador não ficou pronto. O aplicativo permanecerá aberto; consulte a pasta Updates.");
                await Task.Delay(100);
            }
            // The recorded directory name is what ReadPreviousResult later parses as an N-format
            // GUID.
            await File.WriteAllTextAsync(Path.Combine(UpdatePolicy.StagingRoot, "last-attempt.txt"), Path.GetFileName(directory));
            // Authorization is written only after the updater reported ready, immediately before
            // the app shuts down.
            await File.WriteAllTextAsync(Path.Combine(directory, "apply-authorized"), "User confirmed; ready to close.");
            await app.ShutdownForUpdateAsync();
        }
        catch
        {
            if (attemptDirectory is not null)
            {
                // The "aborted" marker is written under a fresh guard. A failure to write it is
                // only logged, so the original exception still propagates.
                try { using var updateGuard = StagingDirectoryGuard.Acquire(attemptDirectory); await File.WriteAllTextAsync(Path.Combine(attemptDirectory, "aborted"), "Handoff failed. This attempt must not apply."); }
                catch (Exception ex) { Log.Warning(ex, "Falha ao registrar cancelamento da atualização"); }
            }
            throw;
        }
        finally { _applying = false; window.IsEnabled = true; }
    }
    private void AssertIdle()
    {
        if (services.GetRequiredService<MainViewModel>().HasActiveWorkForUpdate()) throw new InvalidOperationException("Aguarde as operações em andamento terminarem antes de atualizar.");
        // Each process handle is disposed. Any other live process with this name blocks the
        // update.
        foreach (var process in Process.GetProcessesByName("GalveVex.App")) using (process) if (process.Id != Environment.ProcessId && !process.HasExited) throw new InvalidOperationException("Feche as outras janelas do GalveVex antes de atualizar.");
    }
    private static string? ReadPreviousResult()
    {
        try
        {
            // A missing marker, or one over 64 bytes, means there is nothing to report.
            var marker = Path.Combine(UpdatePolicy.StagingRoot, "last-attempt.txt"); UpdatePolicy.RejectReparsePoints(marker); if (!File.Exists(marker) || new FileInfo(marker).Length > 64) return null;
            // Requiring a 32-hex-digit GUID keeps separators or other path segments out of the
            // combined path below.
            var nonce = File.ReadAllText(marker).Trim(); if (!Guid.TryParseExact(nonce, "N", out _)) return null;
            // A missing result.json yields a warning that the attempt was never confirmed. A
            // result over 16 KiB is ignored.
            var path = Path.Combine(UpdatePolicy.StagingRoot, nonce, "result.json"); UpdatePolicy.RejectReparsePoints(path); if (!File.Exists(path)) return "A última atualização não foi confirmada. Consulte a pasta Updates antes de tentar novamente."; if (new FileInfo(path).Length > 16 * 1024) return null;
            return JsonSerializer.Deserialize<UpdateApplyResult>(File.ReadAllText(path))?.Message;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
}
