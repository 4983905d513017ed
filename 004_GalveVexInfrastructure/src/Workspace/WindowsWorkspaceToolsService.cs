/*
 * Opens Windows management tools from a fixed catalog and runs four console diagnostics, capturing
 * their output. Launch finds a catalog entry by id and starts it through the shell without
 * waiting. RunAsync checks the diagnostic's inputs and picks the program and arguments.
 * RunProcessAsync then starts the program hidden and forwards each stdout and stderr line to the
 * progress callback as it arrives, while collecting the same lines into the final text. A
 * 60-second limit or the caller's token ends the run by killing the process tree.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using GalveVex.Core.Models;
using GalveVex.Core.Services;

namespace GalveVex.Infrastructure.Workspace;

/// <summary>
/// Opens the Windows tools a technician uses and runs the console diagnostics, streaming each
/// output line as it arrives.
/// </summary>
public sealed class WindowsWorkspaceToolsService : IWorkspaceToolsService
{
    /// <summary>
    /// How long a diagnostic may run, counted from just after its process starts, before it is
    /// killed as timed out.
    /// </summary>
    private static readonly TimeSpan TimeLimit = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Each entry pairs the tool shown to the user with the program and arguments started for it.
    /// An empty argument string starts the program with no arguments.
    /// </summary>
    private static readonly (WorkspaceTool Tool, string FileName, string Arguments)[] Catalog =
    [
        (new("devmgmt", "Gerenciador de Dispositivos", "Dispositivos e drivers"), "mmc.exe", "devmgmt.msc"),
        (new("eventvwr", "Visualizador de Eventos", "Logs do Windows"), "mmc.exe", "eventvwr.msc"),
        (new("services", "Serviços", "Serviços do Windows"), "mmc.exe", "services.msc"),
        (new("printers", "Impressoras", "Dispositivos e impressoras"), "control.exe", "printers"),
        (new("taskmgr", "Gerenciador de Tarefas", "Processos e desempenho"), "taskmgr.exe", ""),
        (new("cmd", "Prompt de Comando", "Console do Windows"), "cmd.exe", "")
    ];

    /// <summary>
    /// Built once from the catalog, in catalog order.
    /// </summary>
    public IReadOnlyList<WorkspaceTool> Tools { get; } = Catalog.Select(item => item.Tool).ToArray();

    public void Launch(string toolId)
    {
        // An unknown id yields the default tuple, whose Tool is null. Ids are compared exactly,
        // case included.
        var entry = Catalog.FirstOrDefault(item => item.Tool.Id == toolId);
        if (entry.Tool is null) throw new ArgumentException("Ferramenta desconhecida: " + toolId, nameof(toolId));
        // Disposing the Process object releases only its handle. The started tool keeps running
        // and is not awaited.
        using var _ = Process.Start(new ProcessStartInfo(entry.FileName, entry.Arguments) { UseShellExecute = true });
    }

    public async Task<DiagnosticCompletion> RunAsync(WorkspaceDiagnostic diagnostic, string host, IProgress<string>? output = null, CancellationToken cancellationToken = default)
    {
        var target = host?.Trim() ?? "";
        // Ping host and name lookup need a target. Without one, a result with no exit code is
        // returned and no process is started.
        if (diagnostic is WorkspaceDiagnostic.PingHost or WorkspaceDiagnostic.NameLookup && target.Length == 0)
            return new DiagnosticCompletion(null, false, false, "", "Informe o host ou endereço de destino.", TimeSpan.Zero);
        string? gateway = null;
        // Only the gateway ping looks up a gateway. Without an IPv4 default gateway it returns
        // early the same way.
        if (diagnostic == WorkspaceDiagnostic.PingGateway && (gateway = FindDefaultGateway()) is null)
            return new DiagnosticCompletion(null, false, false, "", "Nenhum gateway IPv4 padrão configurado.", TimeSpan.Zero);
        // ping -n 4 sends four echo requests. IpConfiguration ignores the host.
        var (fileName, arguments) = diagnostic switch
        {
            WorkspaceDiagnostic.IpConfiguration => ("ipconfig.exe", new[] { "/all" }),
            WorkspaceDiagnostic.PingGateway => ("ping.exe", new[] { "-n", "4", gateway! }),
            WorkspaceDiagnostic.PingHost => ("ping.exe", new[] { "-n", "4", target }),
            WorkspaceDiagnostic.NameLookup => ("nslookup.exe", new[] { target }),
            _ => throw new ArgumentOutOfRangeException(nameof(diagnostic), diagnostic, "Diagnóstico não suportado.")
        };
        return await RunProcessAsync(fileName, arguments, output, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes the first IPv4 gateway of any adapter that is up, in the order Windows lists adapters,
    /// skipping 0.0.0.0.
    /// </summary>
    private static string? FindDefaultGateway() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up)
        .SelectMany(adapter => adapter.GetIPProperties().GatewayAddresses)
        .Select(gateway => gateway.Address)
        .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork && !address.Equals(System.Net.IPAddress.Any))
        ?.ToString();

    /// <summary>
    /// The time limit and a cancelled token both kill the process and leave ExitCode null.
    /// </summary>
    private static async Task<DiagnosticCompletion> RunProcessAsync(string fileName, string[] arguments, IProgress<string>? output, CancellationToken cancellationToken)
    {
        // Output is redirected and no console window opens. ArgumentList passes each argument
        // separately, so a host text with spaces stays one argument.
        var start = new ProcessStartInfo(fileName) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        var text = new StringBuilder();
        var watch = Stopwatch.StartNew();
        using var process = new Process { StartInfo = start };
        // One handler serves stdout and stderr. Their events can arrive on different threads, so
        // appends to the builder are locked. A null Data marks the end of a stream and is skipped.
        // Lines of both streams are interleaved in arrival order.
        DataReceivedEventHandler onLine = (_, e) =>
        {
            if (e.Data is null) return;
            lock (text) text.AppendLine(e.Data);
            output?.Report(e.Data);
        };
        // The handlers are attached before Start, and reading begins right after it, so no early
        // line is lost.
        process.OutputDataReceived += onLine;
        process.ErrorDataReceived += onLine;
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Linked to the caller's token and cancelled after TimeLimit, so either one ends the wait.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(TimeLimit);
        try
        {
            await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
            // Both flags are false because the process ended on its own. A non-zero exit code is
            // reported in the message.
            return new DiagnosticCompletion(process.ExitCode, false, false, text.ToString(), process.ExitCode == 0 ? "Concluído." : $"Concluído com código {process.ExitCode}.", watch.Elapsed);
        }
        catch (OperationCanceledException)
        {
            // Kills the whole process tree. InvalidOperationException here means the process had
            // already exited.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            // The caller's own token tells cancellation from timeout: if that token wasn't
            // cancelled, the linked source fired on the time limit.
            var cancelled = cancellationToken.IsCancellationRequested;
            return new DiagnosticCompletion(null, cancelled, !cancelled, text.ToString(), cancelled ? "Diagnóstico cancelado." : "Tempo limite excedido.", watch.Elapsed);
        }
    }
}
