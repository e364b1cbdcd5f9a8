using System;
using System.Dynamic;
using System.IO;
using System.Threading.Tasks;
using SatCfe.Core;

namespace SatExample
{
    /// <summary>
    /// Faz a parte do aplicativo comercial: chama o SAT-CFe pelo CommunicationDll e imprime cada retorno.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Argumentos: codigoDeAtivacao cnpj cnpjValue assinaturaCnpj dadosVenda dadosCancelamento [tipoCertificado] [cUf].
        /// Os XMLs podem vir no próprio argumento ou como caminho de arquivo.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            // Six arguments are required; the certificate type and cUf at positions 6 and 7 are
            // optional.
            if (args.Length < 6)
            {
                Console.Error.WriteLine("uso: SatExample codigoDeAtivacao cnpj cnpjValue assinaturaCnpj dadosVenda dadosCancelamento [tipoCertificado] [cUf]");
                return 1;
            }

            CommunicationDll sat = new CommunicationDll();

            Console.WriteLine(await sat.EncontrouDllSAT(null));
            Console.WriteLine(await sat.WorkVersaoDllSat(null));
            Console.WriteLine(await sat.WorkConsultarSat(await sat.WorkGerarSessao(null)));

            // Each call gets its own entrada from Entrada, so each one also gets a fresh session
            // number.
            dynamic ativacao = await Entrada(sat, args[0]);
            // These fall back to 1 and 35 when omitted. A non-numeric value makes int.Parse throw
            // before anything is sent.
            ativacao.tipoCertificado = args.Length > 6 ? int.Parse(args[6]) : 1;
            ativacao.cnpj = args[1];
            ativacao.cUf = args.Length > 7 ? int.Parse(args[7]) : 35;
            Console.WriteLine(await sat.WorkAtivarSat(ativacao));

            dynamic assinatura = await Entrada(sat, args[0]);
            assinatura.cnpjValue = args[2];
            assinatura.assinaturaCnpj = args[3];
            Console.WriteLine(await sat.WorkAssociarAssinatura(assinatura));

            Console.WriteLine(await sat.WorkConsultarStatusOperacional(await Entrada(sat, args[0])));

            dynamic venda = await Entrada(sat, args[0]);
            // Read from a file or taken literally; see LerXml.
            venda.dadosVenda = LerXml(args[4]);
            string retornoVenda = (string)await sat.WorkEnviarDadosVenda(venda);
            Console.WriteLine(retornoVenda);

            //A chave de consulta do CF-e é o nono campo do retorno do equipamento, que vem após o "1|" do wrapper
            string[] campos = retornoVenda.Split('|');
            dynamic cancelamento = await Entrada(sat, args[0]);
            // A failed sale returns too few fields, for example "0|6|99999|msg||" splits into 6.
            // In that case chave is empty and the cancellation is still sent. On success,
            // "1|6|06000|0000|t|||||<44 digits>|||" puts the key at index 9.
            cancelamento.chave = campos.Length > 9 ? campos[9] : "";
            cancelamento.dadosCancelamento = LerXml(args[5]);
            Console.WriteLine(await sat.WorkCancelarUltimaVenda(cancelamento));

            return 0;
        }

        /// <summary>
        /// Monta a entrada de uma chamada, como a ponte do JavaScript a entrega, com uma nova sessão.
        /// </summary>
        static async Task<ExpandoObject> Entrada(CommunicationDll sat, string codigoDeAtivacao)
        {
            dynamic entrada = new ExpandoObject();
            entrada.numeroSessao = await sat.WorkGerarSessao(null);
            entrada.codigoDeAtivacao = codigoDeAtivacao;
            return entrada;
        }

        /// <summary>
        /// Lê o XML do arquivo indicado ou, se não for um arquivo, usa o próprio texto.
        /// </summary>
        static string LerXml(string valor)
        {
            // If the value names an existing file, its contents are used. Otherwise the text
            // itself is taken as XML.
            return File.Exists(valor) ? File.ReadAllText(valor) : valor;
        }
    }
}
