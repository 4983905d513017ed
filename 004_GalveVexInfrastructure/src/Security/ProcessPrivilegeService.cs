using GalveVex.Core.Services;

namespace GalveVex.Infrastructure.Security;

/// <summary>
/// Whether this process runs elevated (as administrator on Windows).
/// </summary>
public sealed class ProcessPrivilegeService : IPrivilegeService
{
    public bool IsAdministrator => Environment.IsPrivilegedProcess;
}
