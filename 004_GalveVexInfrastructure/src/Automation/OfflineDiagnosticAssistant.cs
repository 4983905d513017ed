/*
 * Answers a symptom description with a fixed diagnostic response, chosen by keyword from the
 * static rule table below and using no I/O.
 */
using GalveVex.Core.Models;
using GalveVex.Core.Services;

namespace GalveVex.Infrastructure.Automation;

/// <summary>
/// Assistente local determinístico. Ele organiza hipóteses e próximos passos sem consultar serviços externos,
/// nem alterar o sistema.
/// </summary>
public sealed class OfflineDiagnosticAssistant : IDiagnosticAssistant
{
    /// <summary>
    /// Order matters: rules are tried from top to bottom, and the first one with any matching
    /// keyword wins. Keywords must be lowercase to match the normalized input.
    /// </summary>
    private static readonly (string[] Keywords, AssistantResponse Response)[] Rules =
    [
        (["lento", "travando", "devagar"], new AssistantResponse(
            "desempenho", "O sintoma sugere pressão de recursos ou excesso de inicialização.",
            ["O problema acontece logo após ligar?", "O disco fica em 100%?"],
            ["Atualize o Dashboard", "Analise a prévia de Limpeza no modo Seguro", "Revise os eventos críticos"],
            ["Feche aplicativos não utilizados", "Não desative serviços sem identificar o impacto."])),
        (["internet", "wifi", "wi-fi", "rede"], new AssistantResponse(
            "conectividade", "Vamos separar falha de Wi-Fi, DNS, gateway e serviço remoto.",
            ["Outros dispositivos navegam?", "O ícone de rede mostra erro?"],
            ["Execute ping e a descoberta consentida da Rede", "Compare DNS e gateway", "Verifique se o adaptador aparece no inventário de Drivers"],
            ["Reinicie o roteador somente se isso estiver autorizado", "Não redefina a pilha de rede sem salvar o contexto."])),
        (["impressora", "imprime", "imprimir"], new AssistantResponse(
            "impressão", "O problema pode estar na fila, porta, driver ou disponibilidade da impressora.",
            ["A impressora aparece como pronta?", "A página de teste falha em todos os computadores?"],
            ["Atualize o inventário de Impressoras", "Valide IP/porta e driver", "Confira a fila antes de reinstalar"],
            ["Não remova drivers compartilhados sem confirmação."])),
        (["segurança", "vírus", "defender", "bitlocker"], new AssistantResponse(
            "segurança", "A coleta local pode mostrar controles desativados sem enviar dados para fora.",
            ["Você reconhece o alerta?", "Há backup dos dados importantes?"],
            ["Atualize a tela Segurança", "Solicite uma varredura rápida do Defender", "Revise os alertas antes de alterar políticas"],
            ["Não desative Defender ou firewall para testar."]))
    ];

    public Task<AssistantResponse> AskAsync(string symptom, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(symptom);
        cancellationToken.ThrowIfCancellationRequested();
        // Trimming and invariant lowercasing let "Vírus no PC" match the keyword vírus. Accents
        // are kept, so "virus" without an accent does not match.
        var normalized = symptom.Trim().ToLowerInvariant();
        // Matching is by substring, so "pc lento sem internet" hits lento in the first rule and
        // gets the performance response, not the connectivity one. When nothing matches, the
        // default tuple has a null Response and the fallback is used, with the original untrimmed
        // symptom as its category.
        var response = Rules.FirstOrDefault(rule => rule.Keywords.Any(normalized.Contains)).Response ?? new AssistantResponse(
            symptom, "Não encontrei uma regra específica; começaremos por coleta segura.",
            ["Quando começou?", "O problema se repete?"],
            ["Atualize o Dashboard", "Colete Diagnóstico", "Evite reparos destrutivos antes da prévia"],
            ["Faça backup antes de mudanças importantes."]);
        // Completes synchronously; all the work is done before the task is returned.
        return Task.FromResult(response);
    }
}
