/*
 * Sends the user's symptom text to the diagnostic assistant and shows the returned summary,
 * questions, checks and actions through bindable properties and collections.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalveVex.Core.Services;

namespace GalveVex.App.ViewModels;

public sealed partial class AssistantViewModel : ObservableObject
{
    private readonly IDiagnosticAssistant _assistant;

    [ObservableProperty]
    private string symptom = string.Empty;

    [ObservableProperty]
    private string summary = string.Empty;

    public ObservableCollection<string> Questions { get; } = [];

    public ObservableCollection<string> RecommendedChecks { get; } = [];

    public ObservableCollection<string> SafeActions { get; } = [];

    public IAsyncRelayCommand AskCommand { get; }

    public AssistantViewModel(IDiagnosticAssistant assistant)
    {
        _assistant = assistant;
        AskCommand = new AsyncRelayCommand(AskAsync);
    }

    private async Task AskAsync()
    {
        // Blank input never calls the service and leaves the previous lists as they were.
        if (string.IsNullOrWhiteSpace(Symptom))
        {
            Summary = "Descreva o sintoma para começar.";
            return;
        }

        try
        {
            var response = await _assistant.AskAsync(Symptom);
            Summary = response.Summary;
            // The lists are replaced only after a successful response; on failure the old lists
            // stay and only the summary changes.
            Questions.ReplaceWith(response.Questions);
            RecommendedChecks.ReplaceWith(response.RecommendedChecks);
            SafeActions.ReplaceWith(response.SafeActions);
        }
        catch (Exception ex)
        {
            // The error text is shown to the user rather than rethrown, so the command does not
            // fault.
            Summary = "Falha: " + ex.Message;
        }
    }
}
