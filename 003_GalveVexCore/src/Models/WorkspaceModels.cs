/*
 * Defines the workspace diagnostic choices and immutable records for clients, their equipment
 * (linked by ClientId) and backup results.
 */
namespace GalveVex.Core.Models;

public enum WorkspaceDiagnostic
{
    IpConfiguration,
    PingGateway,
    PingHost,
    NameLookup
}

public sealed record WorkspaceClient(long Id, string Name, string Contact, string Notes);
public sealed record WorkspaceEquipment(long Id, long ClientId, string Name, string SerialNumber, string Notes);
public sealed record WorkspaceBackupResult(string Path, int SettingsFiles, long Bytes);
