/*
 * Checks the action runner from ProgramServices. A request runs only when the context confirms it
 * and, if it needs administrator rights, when the privilege service reports them. Each run and
 * each refusal leaves an audit entry. A restore point is requested only when the context's second
 * flag is set, and an exception thrown by the action becomes a failed result. Tests share the
 * "Windows" collection, so xUnit runs them one at a time against the WindowsStandIn state.
 */
using Microsoft.Extensions.DependencyInjection;
using GalveVex.Core.Models;
using GalveVex.Core.Services;
using Xunit;

namespace GalveVex.Tests;

[Collection("Windows")]
public sealed class ActionRunnerTests(WindowsStandIn windows)
{
    /// <summary>
    /// Every request gets the id "test.action" and the display name "Ação de teste"; the restore
    /// point description checked later is built from that name.
    /// </summary>
    private static ActionRequest Request(ActionRisk risk, bool administrator, Func<Task<ActionResult>> action) =>
        new("test.action", "Ação de teste", "Descrição", risk, administrator, ["Recurso"], (_, _) => action());

    /// <summary>
    /// Privilege service that always reports no administrator rights, registered in place of the
    /// program's own for the second refusal.
    /// </summary>
    private sealed class NotElevated : IPrivilegeService
    {
        public bool IsAdministrator => false;
    }

    [Fact]
    public async Task RefusalsRunNothingAndAreAudited()
    {
        using var services = ProgramServices.Create();
        using var restricted = ProgramServices.Create(s => s.AddSingleton<IPrivilegeService>(new NotElevated()));
        // Counts executions of the action; it must still be 0 after both refusals.
        var ran = 0;
        var request = Request(ActionRisk.Elevated, true, () => { ran++; return Task.FromResult(new ActionResult(true, "feito")); });

        // The first flag of the context is false, so the request is not confirmed and the runner
        // refuses it.
        var unconfirmed = await services.GetRequiredService<IActionRunner>().ExecuteAsync(request, new ActionExecutionContext(false, false, "técnico"));
        // This context is confirmed, but the request needs administrator rights and NotElevated
        // denies them.
        var notAdministrator = await restricted.GetRequiredService<IActionRunner>().ExecuteAsync(request, new ActionExecutionContext(true, false, "técnico"));

        Assert.False(unconfirmed.Success);
        Assert.False(notAdministrator.Success);
        Assert.Equal(0, ran);
        // This provider's store holds exactly one entry, the unconfirmed refusal, recorded with
        // Confirmed and Success both false.
        var entry = Assert.Single(await services.GetRequiredService<IAuditStore>().GetRecentAsync(10));
        Assert.Equal(("test.action", "técnico", false, false), (entry.ActionId, entry.Actor, entry.Confirmed, entry.Success));
    }

    [Fact]
    public async Task RunIsAuditedAndAsksForARestorePointOnlyWhenTold()
    {
        // Restore is enabled with an empty Points list, so any point found later was created by
        // the runner.
        windows.Write("restore", new { Enabled = true, Points = Array.Empty<object>() });
        using var services = ProgramServices.Create();
        var runner = services.GetRequiredService<IActionRunner>();
        var request = Request(ActionRisk.Safe, false, () => Task.FromResult(new ActionResult(true, "feito")));

        // The second flag is false, so no restore point is asked for and Points stays empty.
        await runner.ExecuteAsync(request, new ActionExecutionContext(true, false, "técnico"));
        Assert.Equal(0, windows.Read("restore").GetProperty("Points").GetArrayLength());
        var result = await runner.ExecuteAsync(request, new ActionExecutionContext(true, true, "técnico"));

        Assert.True(result.Success);
        // The point description is "GalveVex: " followed by the request's display name.
        Assert.Equal("GalveVex: Ação de teste", windows.Read("restore").GetProperty("Points")[0].GetProperty("Description").GetString());
        var audit = await services.GetRequiredService<IAuditStore>().GetRecentAsync(1);
        // The audit keeps the action's own message together with the confirmation and the outcome.
        Assert.Equal(("feito", true, true), (audit[0].Message, audit[0].Confirmed, audit[0].Success));
    }

    [Fact]
    public async Task MissingRestorePointIsToldAndThrowingActionFails()
    {
        // Restore is disabled, so a requested point cannot be created.
        windows.Write("restore", new { Enabled = false });
        using var services = ProgramServices.Create();
        var runner = services.GetRequiredService<IActionRunner>();

        // The action still runs and succeeds; only the message reports the missing restore point.
        var withoutPoint = await runner.ExecuteAsync(Request(ActionRisk.Safe, false, () => Task.FromResult(new ActionResult(true, "feito"))), new ActionExecutionContext(true, true, "técnico"));
        // This action throws instead of returning a result, and the runner turns the exception
        // into a failed ActionResult carrying its message.
        var thrown = await runner.ExecuteAsync(Request(ActionRisk.Safe, false, () => throw new IOException("disco cheio")), new ActionExecutionContext(true, false, "técnico"));

        Assert.True(withoutPoint.Success);
        Assert.Contains("Ponto de restauração não criado", withoutPoint.Message);
        Assert.Equal(new ActionResult(false, "disco cheio"), thrown);
        // The audit stores the error as the exception type name, a colon and the message.
        Assert.Equal("IOException: disco cheio", (await services.GetRequiredService<IAuditStore>().GetRecentAsync(1))[0].Error);
    }
}
