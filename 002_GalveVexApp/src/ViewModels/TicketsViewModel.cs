/*
 * Keeps the support ticket list, the selected ticket's comments and the form fields for a new
 * ticket, and forwards create, comment, diagnostics and resolve actions to ITicketService.
 * Changing SelectedTicket starts a comment load through the generated change callback. After most
 * actions the list is refreshed, and the refresh reselects the same ticket by id. Each command
 * catches its own exceptions and reports them through StatusMessage.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalveVex.Core.Models;
using GalveVex.Core.Services;

namespace GalveVex.App.ViewModels;

public sealed partial class TicketsViewModel : ObservableObject
{
    private readonly ITicketService _service;

    public TicketsViewModel(ITicketService service)
    {
        _service = service;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        CreateCommand = new AsyncRelayCommand(CreateAsync);
        AddCommentCommand = new AsyncRelayCommand(AddCommentAsync);
        CollectDiagnosticsCommand = new AsyncRelayCommand(CollectDiagnosticsAsync);
        SetResolvedCommand = new AsyncRelayCommand(SetResolvedAsync);
    }

    public ObservableCollection<SupportTicket> Tickets { get; } = new();

    public ObservableCollection<TicketComment> Comments { get; } = new();

    [ObservableProperty]
    private string title = string.Empty;

    [ObservableProperty]
    private string description = string.Empty;

    [ObservableProperty]
    private TicketCategory category = TicketCategory.Outro;

    [ObservableProperty]
    private TicketPriority priority = TicketPriority.Normal;

    /// <summary>
    /// Defaults to the signed-in user but stays editable; comments always record
    /// Environment.UserName instead.
    /// </summary>
    [ObservableProperty]
    private string requester = Environment.UserName;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private SupportTicket? selectedTicket;

    [ObservableProperty]
    private string comment = string.Empty;

    /// <summary>
    /// Each list holds every defined value of its enum, for selection controls.
    /// </summary>
    public IReadOnlyList<TicketCategory> Categories { get; } = Enum.GetValues<TicketCategory>();

    public IReadOnlyList<TicketPriority> Priorities { get; } = Enum.GetValues<TicketPriority>();

    public IReadOnlyList<TicketStatus> Statuses { get; } = Enum.GetValues<TicketStatus>();

    public IAsyncRelayCommand RefreshCommand { get; }

    public IAsyncRelayCommand CreateCommand { get; }

    public IAsyncRelayCommand AddCommentCommand { get; }

    public IAsyncRelayCommand CollectDiagnosticsCommand { get; }

    public IAsyncRelayCommand SetResolvedCommand { get; }

    /// <summary>
    /// The selection is restored by id because the reloaded rows are new objects; if the old ticket
    /// is gone, or nothing was selected, the null id matches no row and the selection becomes null.
    /// Setting SelectedTicket can fire OnSelectedTicketChanged and reload the comments. Tickets is
    /// cleared only after the fetch succeeds, so a failure keeps the current list.
    /// </summary>
    public async Task RefreshAsync()
    {
        try
        {
            var selectedId = SelectedTicket?.Id;
            var rows = await _service.GetTicketsAsync().ConfigureAwait(true);
            Tickets.Clear();
            foreach (var row in rows)
            {
                Tickets.Add(row);
            }

            SelectedTicket = Tickets.FirstOrDefault(ticket => ticket.Id == selectedId);
            StatusMessage = $"{Tickets.Count} chamado(s) carregado(s).";
        }
        catch (Exception ex)
        {
            StatusMessage = "Falha ao carregar chamados: " + ex.Message;
        }
    }

    [SuppressMessage("Usage", "VSTHRD100:Avoid async void methods", Justification = "ObservableProperty changed callbacks cannot return tasks.")]
    partial void OnSelectedTicketChanged(SupportTicket? value)
    {
        // The task is discarded because the callback cannot await; LoadCommentsAsync reports its
        // own failures to StatusMessage.
        _ = LoadCommentsAsync(value);
    }

    private async Task LoadCommentsAsync(SupportTicket? ticket)
    {
        // Comments are cleared at once so the previous ticket's comments do not stay visible while
        // the new ones load, or when the selection becomes null.
        Comments.Clear();
        if (ticket is null)
        {
            return;
        }

        try
        {
            var rows = await _service.GetCommentsAsync(ticket.Id).ConfigureAwait(true);
            // If another selection happened during the await, this result belongs to an old ticket
            // and is dropped. Clearing again covers a newer load that may already have filled the
            // list.
            if (!ReferenceEquals(SelectedTicket, ticket))
            {
                return;
            }

            Comments.Clear();
            foreach (var row in rows)
            {
                Comments.Add(row);
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Falha ao carregar comentários: " + ex.Message;
        }
    }

    private async Task CreateAsync()
    {
        try
        {
            var ticket = await _service.CreateAsync(new CreateTicketRequest(
                Title,
                Description,
                Category,
                Priority,
                Requester)).ConfigureAwait(true);
            // The new ticket goes to the top, and selecting it starts its comment load. Category,
            // priority and requester are kept for the next ticket; only the title and description
            // are reset.
            Tickets.Insert(0, ticket);
            SelectedTicket = ticket;
            Title = string.Empty;
            Description = string.Empty;
            StatusMessage = $"Chamado #{ticket.Id} criado.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Chamado não criado: " + ex.Message;
        }
    }

    private async Task AddCommentAsync()
    {
        if (SelectedTicket is null || string.IsNullOrWhiteSpace(Comment))
        {
            StatusMessage = "Selecione um chamado e informe um comentário.";
            return;
        }

        try
        {
            // The comment appears in the list immediately. The following refresh may reload the
            // comments through the selection callback, and its count message replaces "Comentário
            // adicionado.".
            var created = await _service.AddCommentAsync(
                SelectedTicket.Id,
                Environment.UserName,
                Comment).ConfigureAwait(true);
            Comments.Add(created);
            Comment = string.Empty;
            StatusMessage = "Comentário adicionado.";
            await RefreshAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            StatusMessage = "Comentário não adicionado: " + ex.Message;
        }
    }

    private async Task CollectDiagnosticsAsync()
    {
        if (SelectedTicket is null)
        {
            StatusMessage = "Selecione um chamado.";
            return;
        }

        try
        {
            var path = await _service.CollectDiagnosticsAsync(SelectedTicket.Id).ConfigureAwait(true);
            // The refresh runs before the status is set, so the diagnostics path is not
            // overwritten by the refresh's count message.
            await RefreshAsync().ConfigureAwait(true);
            StatusMessage = "Diagnóstico anexado: " + path;
        }
        catch (Exception ex)
        {
            StatusMessage = "Diagnóstico não coletado: " + ex.Message;
        }
    }

    private async Task SetResolvedAsync()
    {
        if (SelectedTicket is null)
        {
            StatusMessage = "Selecione um chamado.";
            return;
        }

        try
        {
            var updated = await _service.SetStatusAsync(
                SelectedTicket.Id,
                TicketStatus.Resolvido).ConfigureAwait(true);
            // The updated ticket is selected first; the refresh then finds it again by id.
            SelectedTicket = updated;
            await RefreshAsync().ConfigureAwait(true);
            StatusMessage = "Chamado marcado como resolvido.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Status não alterado: " + ex.Message;
        }
    }
}

/// <summary>
/// Pairs a WorkspaceDiagnostic value with the text used to display it.
/// </summary>
public sealed record WorkspaceDiagnosticChoice(WorkspaceDiagnostic Kind, string Label);
