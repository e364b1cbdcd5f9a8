/*
 * Stand-in de SAT.dll: substitui a biblioteca do equipamento SAT-CFe, que esta máquina não tem.
 * Não é a biblioteca do fabricante: foi escrita a partir do que CommunicationDll.cs chama e espera,
 * para que o wrapper funcione sem o equipamento. Exporta só as seis funções que o wrapper chama;
 * cada uma devolve um texto UTF-8 separado por '|': sessão|código de cinco dígitos|mensagem|...
 * A venda e o cancelamento seguem a ordem de campos do SAT: sessão|EEEEE|CCCC|mensagem|cod|
 * mensagemSEFAZ|arquivoCFeSAT|timeStamp|chaveConsulta|valorTotalCFe|CPFCNPJValue|assinaturaQRCODE
 * (aqui só a chave de consulta é preenchida).
 * O estado (código de ativação, chave da última venda) vive no processo.
 */
#include <stdio.h>
#include <string.h>

static char resposta[512];
static char codigoAtivacao[256];  /* vazio enquanto o SAT não foi ativado */
static char ultimaChave[45];      /* chave do último CF-e emitido; vazia depois de cancelada */
static unsigned long long vendasEmitidas;

static int codigoConfere(const char *codigo)
{
    return codigoAtivacao[0] != '\0' && codigo != NULL && strcmp(codigo, codigoAtivacao) == 0;
}

char *ConsultarSAT(int numeroSessao)
{
    snprintf(resposta, sizeof resposta, "%d|08000|SAT em operação.||", numeroSessao);
    return resposta;
}

char *AtivarSAT(int numeroSessao, int tipoCertificado, const char *codigoDeAtivacao, const char *cnpj, int cUf)
{
    if (codigoAtivacao[0] != '\0')
        snprintf(resposta, sizeof resposta, "%d|04006|SAT já ativado.||", numeroSessao);
    else
    {
        snprintf(codigoAtivacao, sizeof codigoAtivacao, "%s", codigoDeAtivacao);
        snprintf(resposta, sizeof resposta, "%d|04000|Ativado corretamente.||", numeroSessao);
    }
    return resposta;
}

char *AssociarAssinatura(int numeroSessao, const char *codigoDeAtivacao, const char *cnpjValue, const char *assinaturaCnpjs)
{
    if (!codigoConfere(codigoDeAtivacao))
        snprintf(resposta, sizeof resposta, "%d|13001|Código de ativação inválido.||", numeroSessao);
    else
        snprintf(resposta, sizeof resposta, "%d|13000|Assinatura do AC registrada.||", numeroSessao);
    return resposta;
}

char *ConsultarStatusOperacional(int numeroSessao, const char *codigoDeAtivacao)
{
    if (!codigoConfere(codigoDeAtivacao))
        snprintf(resposta, sizeof resposta, "%d|10001|Código de ativação inválido.||", numeroSessao);
    else
        snprintf(resposta, sizeof resposta, "%d|10000|Resposta com sucesso.|ATIVADO|%llu|%s",
                 numeroSessao, vendasEmitidas, ultimaChave);
    return resposta;
}

char *EnviarDadosVenda(int numeroSessao, const char *codigoDeAtivacao, const char *dadosVenda)
{
    if (!codigoConfere(codigoDeAtivacao))
        snprintf(resposta, sizeof resposta, "%d|06001|Código de ativação inválido.||", numeroSessao);
    else
    {
        snprintf(ultimaChave, sizeof ultimaChave, "%044llu", ++vendasEmitidas);
        snprintf(resposta, sizeof resposta, "%d|06000|0000|Emitido com sucesso.|||||%s|||", numeroSessao, ultimaChave);
    }
    return resposta;
}

char *CancelarUltimaVenda(int numeroSessao, const char *codigoDeAtivacao, const char *chave, const char *dadosCancelamento)
{
    if (!codigoConfere(codigoDeAtivacao))
        snprintf(resposta, sizeof resposta, "%d|07001|Código de ativação inválido.||", numeroSessao);
    else if (ultimaChave[0] == '\0' || chave == NULL || strcmp(chave, ultimaChave) != 0)
        snprintf(resposta, sizeof resposta, "%d|07007|Chave não corresponde à última venda.||", numeroSessao);
    else
    {
        snprintf(resposta, sizeof resposta, "%d|07000|0000|Cupom cancelado com sucesso.|||||%s|||", numeroSessao, ultimaChave);
        ultimaChave[0] = '\0';
    }
    return resposta;
}
