/*
 * Pairs a cleaning scope with a display label and a bindable selection flag, so the UI can show
 * the scopes as choices that can be ticked.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalveVex.Core.Models;

namespace GalveVex.App.ViewModels;

public sealed partial class CleaningScopeOption : ObservableObject
{
    [ObservableProperty]
    private bool isSelected;

    public CleaningScopeOption(CleaningScope scope, string label, bool selected = false)
    {
        Scope = scope;
        Label = label;
        IsSelected = selected;
    }

    public CleaningScope Scope { get; }

    public string Label { get; }
}
