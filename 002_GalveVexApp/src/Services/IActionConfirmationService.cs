using GalveVex.Core.Models;

namespace GalveVex.App.Services;

/// <summary>
/// Asks the user to approve an action from its preview; nothing runs unless this returns true.
/// </summary>
public interface IActionConfirmationService
{
    Task<bool> ConfirmAsync(ActionPreview preview);
}
