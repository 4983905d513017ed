using System.Windows;
using GalveVex.Core.Models;

namespace GalveVex.App.Services;

/// <summary>
/// A Yes/No message box over the main window with the preview's risk and effects; No is the default.
/// </summary>
public sealed class MessageBoxActionConfirmationService : IActionConfirmationService
{
    public Task<bool> ConfirmAsync(ActionPreview preview)
    {
        var risk = preview.Risk switch
        {
            ActionRisk.ReadOnly => "somente leitura",
            ActionRisk.Safe => "baixo",
            ActionRisk.Elevated => "elevado",
            _ => "destrutivo"
        };
        var text = $"{preview.Description}\n\nRisco: {risk}\nExige administrador: {(preview.RequiresAdministrator ? "sim" : "não")}\n\n" +
                   $"Afeta:\n• {string.Join("\n• ", preview.AffectedResources)}\n\nDeseja continuar?";
        var owner = Application.Current?.MainWindow;
        var answer = owner is null
            ? MessageBox.Show(text, preview.Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
            : MessageBox.Show(owner, text, preview.Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        return Task.FromResult(answer == MessageBoxResult.Yes);
    }
}
