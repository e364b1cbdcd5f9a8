/*
 * Runs CommunicationDll the way the commercial application does, building each call's dynamic
 * input and checking the pipe-delimited return by exact text, prefix or regular expression. The
 * second field of every return echoes the session number that was sent, so the asserts fix that
 * number per operation. Activation persists across tests, so any test that needs an active SAT
 * calls Ativar first. The last test moves the process into an empty temporary folder and expects
 * every call to report the DLL as missing. It then restores the working folder.
 */
using System.Dynamic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace SatCfe.Core.Tests
{
    /// <summary>
    /// Chama o CommunicationDll como o aplicativo comercial chama, com o stand-in de SAT.dll na pasta de saída.
    /// O estado do stand-in vale para o processo inteiro: cada teste ativa o SAT antes (04000 ou 04006).
    /// </summary>
    public class CommunicationDllTests
    {
        /// <summary>
        /// Valid activation code used by Ativar and by the success cases; the failure cases pass
        /// "errado" or "" instead.
        /// </summary>
        private const string Codigo = "12345678";
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own CommunicationDll even
        /// though the activation state it reaches is shared.
        /// </summary>
        private readonly CommunicationDll sat = new CommunicationDll();

        /// <summary>
        /// Fills every field any operation reads, so one builder serves all calls. The caller picks
        /// the session number, which comes back as the second field: 5 gives "1|5|13000|…".
        /// </summary>
        static dynamic Entrada(int numeroSessao, string codigoDeAtivacao)
        {
            dynamic entrada = new ExpandoObject();
            entrada.numeroSessao = numeroSessao;
            entrada.codigoDeAtivacao = codigoDeAtivacao;
            entrada.tipoCertificado = 1;
            entrada.cnpj = "11111111111111";
            entrada.cUf = 35;
            entrada.cnpjValue = "2222222222222211111111111111";
            entrada.assinaturaCnpj = "QVNTSU5BVFVSQQ==";
            entrada.dadosVenda = "<CFe><infCFe versaoDadosEnt=\"0.07\"/></CFe>";
            // Empty by default; Cancelar overwrites it with a key taken from a sale return.
            entrada.chave = "";
            entrada.dadosCancelamento = "<CFeCanc><infCFe/></CFeCanc>";
            return entrada;
        }

        /// <summary>
        /// Session 1 with the valid code; returns 04000 on first activation and 04006 once already
        /// active.
        /// </summary>
        async Task<string> Ativar()
        {
            return (string)await sat.WorkAtivarSat(Entrada(1, Codigo));
        }

        async Task<string> Vender(string codigoDeAtivacao)
        {
            return (string)await sat.WorkEnviarDadosVenda(Entrada(6, codigoDeAtivacao));
        }

        async Task<string> Cancelar(string codigoDeAtivacao, string chave)
        {
            dynamic entrada = Entrada(7, codigoDeAtivacao);
            entrada.chave = chave;
            return (string)await sat.WorkCancelarUltimaVenda(entrada);
        }

        [Fact]
        public async Task VersaoDaDll()
        {
            Assert.Equal("1.0", await sat.WorkVersaoDllSat(null));
            Assert.Equal("1.0", sat.WorkVersaoDllSatHomologacao());
        }

        [Fact]
        public async Task EncontraDllNaPastaDeTrabalho()
        {
            Assert.True((bool)await sat.EncontrouDllSAT(null));
            Assert.True(sat.EncontrouDllSATHomologacao());
        }

        [Fact]
        public async Task GeraSessao()
        {
            // Both variants must yield a session number between 0 and 999999 inclusive.
            Assert.InRange((int)await sat.WorkGerarSessao(null), 0, 999999);
            Assert.InRange(sat.WorkGerarSessaoHomologacao(), 0, 999999);
        }

        [Fact]
        public async Task ConsultaSat()
        {
            Assert.StartsWith("1|42|08000|", (string)await sat.WorkConsultarSat(42));
            Assert.StartsWith("1|43|08000|", sat.WorkConsultarSatHomologacao(43));
        }

        [Fact]
        public async Task AtivaSatEJaAtivoTambemEhSucesso()
        {
            // Either code passes on the first call because another test may have activated
            // earlier; the second call must be 04006.
            Assert.Matches(@"^1\|1\|0400[06]\|", await Ativar());
            Assert.StartsWith("1|1|04006|", await Ativar());
        }

        [Fact]
        public async Task AssociaAssinatura()
        {
            await Ativar();
            Assert.StartsWith("1|5|13000|", (string)await sat.WorkAssociarAssinatura(Entrada(5, Codigo)));
        }

        [Fact]
        public async Task ConsultaStatusOperacional()
        {
            await Ativar();
            // Spaces around the code still give 10000, so surrounding whitespace is tolerated.
            Assert.StartsWith("1|3|10000|", (string)await sat.WorkConsultarStatusOperacional(Entrada(3, " " + Codigo + " ")));
        }

        [Fact]
        public async Task EnviaVenda()
        {
            await Ativar();
            // Splitting this return on '|' gives 13 fields with the 44-digit key at index 9, which
            // is where Program and the tests read it.
            Assert.Matches(@"^1\|6\|06000\|0000\|[^|]*\|\|\|\|\|\d{44}\|\|\|$", await Vender(Codigo));
        }

        [Fact]
        public async Task CancelaUltimaVenda()
        {
            await Ativar();
            // The leading space shows a key with whitespace is still accepted.
            string chave = (await Vender(Codigo)).Split('|')[9];
            Assert.StartsWith("1|7|07000|", await Cancelar(Codigo, " " + chave));
        }

        [Fact]
        public async Task RecusaCodigoDeAtivacaoVazio()
        {
            // An empty code is rejected with 99999 before activation matters, still echoing each
            // operation's session number.
            Assert.Equal("0|1|99999|Código de Ativação não Informado.||", (string)await sat.WorkAtivarSat(Entrada(1, "")));
            Assert.Equal("0|5|99999|Código de Ativação não Informado.||", (string)await sat.WorkAssociarAssinatura(Entrada(5, "")));
            Assert.Equal("0|3|99999|Código de Ativação não Informado.||", (string)await sat.WorkConsultarStatusOperacional(Entrada(3, "")));
            Assert.Equal("0|6|99999|Código de Ativação não Informado.||", await Vender(""));
            Assert.Equal("0|7|99999|Código de Ativação não Informado.||", await Cancelar("", "1"));
        }

        [Fact]
        public async Task RecusaCodigoDeAtivacaoErrado()
        {
            // With an active SAT and a key from a real sale, each error below comes from the wrong
            // code.
            await Ativar();
            string chave = (await Vender(Codigo)).Split('|')[9];
            Assert.StartsWith("0|5|13001|", (string)await sat.WorkAssociarAssinatura(Entrada(5, "errado")));
            Assert.StartsWith("0|3|10001|", (string)await sat.WorkConsultarStatusOperacional(Entrada(3, "errado")));
            Assert.StartsWith("0|6|06001|", await Vender("errado"));
            Assert.StartsWith("0|7|07001|", await Cancelar("errado", chave));
        }

        [Fact]
        public async Task SoCancelaAUltimaVenda()
        {
            await Ativar();
            string primeira = (await Vender(Codigo)).Split('|')[9];
            string segunda = (await Vender(Codigo)).Split('|')[9];
            // Only the most recent sale can be cancelled: the older key fails, the newer succeeds
            // once, and repeating it fails.
            Assert.StartsWith("0|7|07", await Cancelar(Codigo, primeira));
            Assert.StartsWith("1|7|07000|", await Cancelar(Codigo, segunda));
            Assert.StartsWith("0|7|07", await Cancelar(Codigo, segunda));
        }

        [Fact]
        public async Task SemDllNaPastaDeTrabalho()
        {
            string pastaOriginal = Directory.GetCurrentDirectory();
            // The current directory is process-wide, so the finally block must restore it or later
            // tests would not find the DLL.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            try
            {
                // Common tail of every "DLL missing" return, after the failure flag and the echoed
                // session.
                const string semDll = "99999|DLL do SAT-CFe não encontrada.||";
                Assert.False((bool)await sat.EncontrouDllSAT(null));
                Assert.False(sat.EncontrouDllSATHomologacao());
                Assert.Equal("0|42|" + semDll, (string)await sat.WorkConsultarSat(42));
                Assert.Equal("0|43|" + semDll, sat.WorkConsultarSatHomologacao(43));
                Assert.Equal("0|1|" + semDll, await Ativar());
                Assert.Equal("0|5|" + semDll, (string)await sat.WorkAssociarAssinatura(Entrada(5, Codigo)));
                Assert.Equal("0|3|" + semDll, (string)await sat.WorkConsultarStatusOperacional(Entrada(3, Codigo)));
                Assert.Equal("0|6|" + semDll, await Vender(Codigo));
                Assert.Equal("0|7|" + semDll, await Cancelar(Codigo, "1"));
            }
            finally
            {
                Directory.SetCurrentDirectory(pastaOriginal);
            }
        }
    }
}
