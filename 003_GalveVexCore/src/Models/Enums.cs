/*
 * Declares the enumerations that the core models and services share. They cover action risk and
 * kind, cleaning, repairs, network roles, security, storage mode and ticket classification.
 */
namespace GalveVex.Core.Models;

/// <summary>
/// Members take implicit values from zero in declaration order. Reordering or inserting members
/// changes any value already stored or compared as a number.
/// </summary>
public enum ActionRisk
{
    ReadOnly,
    Safe,
    Elevated,
    Destructive
}

public enum AutomationActionKind
{
    CollectDashboard,
    ExportTicketsCsv
}

public enum CleaningMode
{
    Safe,
    Deep
}

public enum CleaningScope
{
    UserTemp,
    SystemTemp,
    WindowsUpdateDownloads,
    Prefetch,
    RecycleBin,
    LogsAndDumps,
    ChromeCache,
    EdgeCache,
    FirefoxCache
}

public enum DiagnosticRepairKind
{
    SystemFileChecker,
    DeploymentImageServicing
}

public enum NetworkDeviceRole
{
    Discovered,
    Local,
    Gateway
}

public enum SecurityActionKind
{
    QuickDefenderScan
}

public enum StorageMode
{
    Installed,
    Portable
}

public enum TicketCategory
{
    Hardware,
    Software,
    Rede,
    Impressora,
    Segurança,
    Outro
}

public enum TicketPriority
{
    Baixa,
    Normal,
    Alta,
    Crítica
}

public enum TicketStatus
{
    Aberto,
    EmAtendimento,
    AguardandoUsuário,
    Resolvido,
    Fechado
}
