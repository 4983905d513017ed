/*
 * Loads playbooks from the automation service into a bindable list and runs the selected one only
 * after the user confirms a preview of its steps. Every outcome, including cancellation and
 * failure, is reported through StatusMessage instead of being thrown, so the commands do not
 * fault.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalveVex.App.Services;
using GalveVex.Core.Models;
using GalveVex.Core.Services;

namespace GalveVex.App.ViewModels;

public sealed partial class AutomationViewModel : ObservableObject
{
    private readonly IAutomationService _service;
    private readonly IActionConfirmationService _confirmation;

    [ObservableProperty]
    private AutomationPlaybook? selectedPlaybook;

    public ObservableCollection<AutomationPlaybook> Playbooks { get; } = new();

    public IAsyncRelayCommand RefreshCommand { get; }

    public IAsyncRelayCommand RunCommand { get; }

    [ObservableProperty]
    private string statusMessage = string.Empty;

    public AutomationViewModel(IAutomationService service, IActionConfirmationService confirmation)
    {
        _service = service;
        _confirmation = confirmation;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        RunCommand = new AsyncRelayCommand(RunAsync);
    }

    public async Task RefreshAsync()
    {
        try
        {
            // Cleared before the await, so if loading fails the list stays empty and the status
            // shows the error.
            Playbooks.Clear();
            foreach (var playbook in await _service.GetPlaybooksAsync())
            {
                Playbooks.Add(playbook);
            }
            // For example, three playbooks give "3 playbook(s) carregado(s).".
            StatusMessage = $"{Playbooks.Count} playbook(s) carregado(s).";
        }
        catch (Exception ex)
        {
            StatusMessage = "Falha: " + ex.Message;
        }
    }

    private async Task RunAsync()
    {
        // Without a selection nothing is previewed or run.
        if (SelectedPlaybook is null)
        {
            StatusMessage = "Selecione um playbook.";
            return;
        }

        // Every playbook is shown as Elevated risk, with its step names listed so the user sees what
        // will run.
        var preview = new ActionPreview(
            "automation." + SelectedPlaybook.Id,
            SelectedPlaybook.Name,
            SelectedPlaybook.Description,
            ActionRisk.Elevated,
            false,
            SelectedPlaybook.Steps.Select(step => step.Name).ToArray());

        // A declined confirmation returns before the service is called, so no step runs.
        if (!await _confirmation.ConfirmAsync(preview))
        {
            StatusMessage = "Playbook cancelado.";
            return;
        }

        // The current Windows user name is passed to the service together with true. An exception
        // becomes the status message.
        try
        {
            var result = await _service.RunAsync(SelectedPlaybook.Id, true, Environment.UserName);
            StatusMessage = result.Message;
        }
        catch (Exception ex)
        {
            StatusMessage = "Falha: " + ex.Message;
        }
    }
}
