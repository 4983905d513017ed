namespace GalveVex.Core.Models;

/// <summary>
/// A printer as enumerated by the operating system. Status flags are deliberately
/// string-typed because Windows reports rich values (queued, error, paused, …) that
/// will not fit neatly into a closed enum and must be displayed verbatim.
/// </summary>
public sealed record PrinterInfo(
    string Name,
    string Status,
    string DriverName,
    string PortName,
    bool IsDefault,
    bool IsNetwork,
    string? ComputerName = null);
