/*
 * Wraps the native SAT.dll through P/Invoke and turns each native call into a pipe-delimited
 * result string for the caller. Most Work methods follow the same path: read fields from a dynamic
 * input, check that the DLL file exists, check that an activation code was given, call the export,
 * read the returned ANSI pointer as a string, re-decode it, split on '|' and compare the second
 * field with that operation's success code. The result is prefixed with "1|" on success and "0|"
 * otherwise. Local failures are turned into a made-up "0|session|99999|message||" line. The only
 * shared state is the DLL name constant, and the Homologacao methods are synchronous variants.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace SatCfe.Core
{
    /// <summary>
    /// Has no instance fields, so any number of instances behave the same; the async methods never
    /// await, so each runs to completion on the caller's thread and returns an already finished
    /// task.
    /// </summary>
    public class CommunicationDll
    {
        /// <summary>
        /// Serves both as the DllImport library name and as the path given to File.Exists, which
        /// resolves a relative path against the current working directory rather than the DLL
        /// search order used by the loader.
        /// </summary>
        private const string SATDLL = "SAT.dll";
        #region DLLConfiguration
        /// <summary>
        /// Every export uses cdecl and returns a pointer to a null-terminated native string, which
        /// the wrappers read with Marshal.PtrToStringAnsi; LPStr parameters are marshalled as
        /// null-terminated ANSI strings.
        /// </summary>
        [DllImport(SATDLL, EntryPoint = "ConsultarSAT", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr ConsultarSAT(int numeroSessao);

        /// <summary>
        /// Called by WorkAtivarSat, which passes the certificate type and state code as ints and
        /// trims only the activation code.
        /// </summary>
        [DllImport(SATDLL, EntryPoint = "AtivarSAT", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr AtivarSAT(
            int numeroSessao,
            int tipoCertificado,
            [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao,
            [MarshalAs(UnmanagedType.LPStr)] string cnpj,
            int cUf);

        [DllImport(SATDLL, EntryPoint = "ConsultarStatusOperacional", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr ConsultarStatusOperacional(
            int numeroSessao,
            [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao
        );

        /// <summary>
        /// Called by WorkAssociarAssinatura with the trimmed activation code, the CNPJ value and
        /// the signature text as given.
        /// </summary>
        [DllImport(SATDLL, EntryPoint = "AssociarAssinatura", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr AssociarAssinatura(
            int numeroSessao,
            [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao,
            [MarshalAs(UnmanagedType.LPStr)] string cnpjValue,
            [MarshalAs(UnmanagedType.LPStr)] string assinaturaCnpjs
        );

        [DllImport(SATDLL, EntryPoint = "BloquearSAT", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr BloquearSAT(
            int numeroSessao,
            [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao
        );

        [DllImport(SATDLL, EntryPoint = "DesbloquearSAT", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr DesbloquearSAT(
            int numeroSessao,
            [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao
        );

        [DllImport(SATDLL, EntryPoint = "TrocarCodigoDeAtivacao", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr TrocarCodigoDeAtivacao(
            int numeroSessao,
            [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao,
            int opcao,
            [MarshalAs(UnmanagedType.LPStr)] string novoCodigo,
            [MarshalAs(UnmanagedType.LPStr)] string confNovoCodigo
        );

        [DllImport(SATDLL, EntryPoint = "AtualizarSoftwareSAT", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr AtualizarSoftwareSAT(
            int numeroSessao,
            [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao
        );

        [DllImport(SATDLL, EntryPoint = "ConsultarNumeroSessao", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr ConsultarNumeroSessao(
            int numeroSessao,
            [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao,
            int numeroSessaoConsulta
        );

        [DllImport(SATDLL, EntryPoint = "DesligarSAT", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr DesligarSAT(
            int numeroSessao,
            [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao
        );

        [DllImport(SATDLL, EntryPoint = "DesativarSAT", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr DesativarSAT(
            int numeroSessao,
            [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao
        );

        [DllImport(SATDLL, EntryPoint = "TesteFimAFim", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr TesteFimAFim(
            int numeroSessao,
            [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao,
            [MarshalAs(UnmanagedType.LPStr)] string dadosVenda
        );

        /// <summary>
        /// Called by WorkEnviarDadosVenda; the sale data string is passed untouched, so its content
        /// and encoding are up to the caller.
        /// </summary>
        [DllImport(SATDLL, EntryPoint = "EnviarDadosVenda", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr EnviarDadosVenda(
            int numeroSessao,
            [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao,
            [MarshalAs(UnmanagedType.LPStr)] string dadosVenda
        );

        /// <summary>
        /// Called by WorkCancelarUltimaVenda, which trims both the activation code and the key
        /// before the call.
        /// </summary>
        [DllImport(SATDLL, EntryPoint = "CancelarUltimaVenda", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr CancelarUltimaVenda(
            int numeroSessao,
            [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao,
            [MarshalAs(UnmanagedType.LPStr)] string chave,
            [MarshalAs(UnmanagedType.LPStr)] string dadosCancelamento
        );

        [DllImport(SATDLL, EntryPoint = "ExtrairLogs", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr ExtrairLogs(
            int numeroSessao,
            [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao
        );
        #endregion

        /// <summary>
        /// Retorna a versão da dll do SAT-CFe.
        /// </summary>
        public async Task<object> WorkVersaoDllSat(dynamic input)
        {
            // Returns a fixed literal; the input is ignored and the DLL is not queried.
            return "1.0";
        }

        /// <summary>
        /// Realiza a validação de existência da Dll SAT.
        /// </summary>
        bool EncontrouDll()
        {
            // Only checks that the file is present; a file that is present but cannot be loaded
            // still passes, and the load error then shows up as an exception inside the callers'
            // try blocks.
            if (File.Exists(SATDLL))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Realiza a validação de existência da Dll SAT.
        /// </summary>
        public async Task<object> EncontrouDllSAT(dynamic input)
        {
            // Same file check as EncontrouDll, exposed as a public async entry point; the input is
            // ignored.
            if (File.Exists(SATDLL))
                return true;
            else
                return false;
        }

        /// <summary>
        ///  Realiza a geração de número de sessão para disparos de transação.
        /// </summary>
        public async Task<object> WorkGerarSessao(dynamic input)
        {
            //Random
            Random rNum = new Random();

            //Return
            return rNum.Next(0, 999999);
        }

        /// <summary>
        /// Converte o texto para o formato UTF8.
        /// </summary>
        string ConvertUTF8(string retorno)
        {
            // The native text was read as ANSI, so UTF-8 bytes sent by the DLL arrive split into
            // several characters; re-encoding with Encoding.Default restores the raw bytes. For
            // example, "ã" sent as C3 A3 and read under code page 1252 becomes "Ã£", whose bytes
            // are again C3 A3.
            byte[] utfBytes = Encoding.Default.GetBytes(retorno);
            // Decoding those bytes as UTF-8 turns C3 A3 back into "ã"; pure ASCII text comes
            // through unchanged, and byte runs that are not valid UTF-8 become U+FFFD.
            string msgUtf8 = Encoding.UTF8.GetString(utfBytes);

            return msgUtf8;
        }

        /// <summary>
        /// Realiza a consulta do status no SaT.
        /// </summary>
        public async Task<object> WorkConsultarSat(dynamic numeroSessao)
        {
            //Verifica a existência da dll SAT-CFe instalada
            if (EncontrouDll() == false)
                return string.Format("0|{0}|99999|DLL do SAT-CFe não encontrada.||", numeroSessao);

            try
            {
                // Here the session number is the dynamic argument itself; if its runtime value
                // cannot bind to the int parameter, the binder throws inside the try and the catch
                // below formats the message.
                string retorno = Marshal.PtrToStringAnsi(ConsultarSAT(numeroSessao));

                // A null pointer from the DLL gives a null string, so this check covers both a
                // null and an empty reply.
                if (string.IsNullOrEmpty(retorno))
                    return string.Format("0|{0}|99999|Retorno da DLL SAT-CFe inválido.||", numeroSessao);

                retorno = ConvertUTF8(retorno);

                // Fields are split without trimming; a reply with no '|' yields a single element,
                // so response[1] throws IndexOutOfRangeException and the reply is reported through
                // the catch block.
                string[] response = retorno.Split('|');

                //08000 -> Retorno OK
                if (response[1].Equals("08000"))
                    return string.Format("1|{0}", retorno);
                else
                    return string.Format("0|{0}", retorno);
            }
            catch (Exception e)
            {
                // Mirrors the DLL's own layout (session, code, message, empty trailing fields) so
                // callers can parse local failures the same way; 99999 marks errors raised on this
                // side.
                return string.Format("0|{0}|99999|{1}||", numeroSessao, e.Message);
            }
        }
        
        /// <summary>
        /// Realiza a ativação da comunicação entre aplicativo comercial e SaT.
        /// </summary>
        public async Task<object> WorkAtivarSat(dynamic input)
        {
            // Reading the members of the dynamic input happens before the try block, so a missing
            // member raises a binder exception that faults the returned task instead of producing
            // a "0|" string.
            dynamic numeroSessao = input.numeroSessao;
            dynamic tipoCertificado = input.tipoCertificado;
            dynamic codigoDeAtivacao = input.codigoDeAtivacao;
            dynamic cnpj = input.cnpj;
            dynamic cUf = input.cUf;

            //Verifica a existência da dll SAT-CFe instalada
            if (EncontrouDll() == false)
                return string.Format("0|{0}|99999|DLL do SAT-CFe não encontrada.||", numeroSessao);

            //Verifica se informou o código de ativação
            if (string.IsNullOrEmpty(codigoDeAtivacao))
                return string.Format("0|{0}|99999|Código de Ativação não Informado.||", numeroSessao);

            // The empty-activation-code check above runs before this block; a null or empty code
            // never reaches the DLL.
            try
            {
                // Only the activation code is trimmed; cnpj is passed as given, and
                // tipoCertificado and cUf must bind to int at runtime or the binder throws into
                // the catch.
                string retorno = Marshal.PtrToStringAnsi(AtivarSAT(numeroSessao, tipoCertificado, codigoDeAtivacao.Trim(), cnpj, cUf));

                if (string.IsNullOrEmpty(retorno))
                    return string.Format("0|{0}|99999|Retorno da DLL SAT-CFe inválido.||", numeroSessao);

                retorno = ConvertUTF8(retorno);

                // Two codes count as success here, so activating a unit that is already active
                // still returns "1|". For example, "5|04006|..." becomes "1|5|04006|...".
                string[] response = retorno.Split('|');

                //04000 -> Retorno OK
                //04006 -> Equipamento Já Ativo
                if (response[1].Equals("04000") || response[1].Equals("04006"))
                    return string.Format("1|{0}", retorno);
                else
                    return string.Format("0|{0}", retorno);
            }
            catch (Exception e)
            {
                return string.Format("0|{0}|99999|{1}||", numeroSessao, e.Message);
            }
        }

        /// <summary>
        /// Realiza a validação da ASS Gerada.
        /// </summary>
        public async Task<object> WorkAssociarAssinatura(dynamic input)
        {
            // As in the other wrappers, missing members are detected here, outside the try, and
            // surface as a faulted task.
            dynamic numeroSessao = input.numeroSessao;
            dynamic codigoDeAtivacao = input.codigoDeAtivacao;
            dynamic cnpjValue = input.cnpjValue;
            dynamic assinaturaCnpj = input.assinaturaCnpj;

            //Verifica a existência da dll SAT-CFe instalada
            if (EncontrouDll() == false)
                return string.Format("0|{0}|99999|DLL do SAT-CFe não encontrada.||", numeroSessao);

            //Verifica se informou o código de ativação
            if (string.IsNullOrEmpty(codigoDeAtivacao))
                return string.Format("0|{0}|99999|Código de Ativação não Informado.||", numeroSessao);
            // Any exception from the call, the string read or the split ends in the same
            // "0|session|99999|message||" shape.
            try
            {
                // The activation code is trimmed, while the CNPJ value and signature are passed
                // exactly as given.
                string retorno = Marshal.PtrToStringAnsi(AssociarAssinatura(numeroSessao, codigoDeAtivacao.Trim(), cnpjValue, assinaturaCnpj));

                if (string.IsNullOrEmpty(retorno))
                    return string.Format("0|{0}|99999|Retorno da DLL SAT-CFe inválido.||", numeroSessao);

                retorno = ConvertUTF8(retorno);
                // Success is decided only by the second field equalling 13000; the rest of the
                // reply is passed back whole after the prefix.
                string[] response = retorno.Split('|');

                //13000 -> Retorno OK
                if (response[1].Equals("13000"))
                    return string.Format("1|{0}", retorno);
                else
                    return string.Format("0|{0}", retorno);
            }
            catch (Exception e)
            {
                return string.Format("0|{0}|99999|{1}||", numeroSessao, e.Message);
            }
        }

        /// <summary>
        /// Realiza a verificação de status operacional do SaT.
        /// </summary>
        public async Task<object> WorkConsultarStatusOperacional(dynamic input)
        {
            // Only the session number and activation code are read from the input.
            dynamic numeroSessao = input.numeroSessao;
            dynamic codigoDeAtivacao = input.codigoDeAtivacao;

            //Verifica a existência da dll SAT-CFe instalada
            if (EncontrouDll() == false)
                return string.Format("0|{0}|99999|DLL do SAT-CFe não encontrada.||", numeroSessao);

            //Verifica se informou o código de ativação
            if (string.IsNullOrEmpty(codigoDeAtivacao))
                return string.Format("0|{0}|99999|Código de Ativação não Informado.||", numeroSessao);

            // Same guard sequence as the other wrappers: DLL present, activation code not empty,
            // then the native call.
            try
            {
                // The reply is read with PtrToStringAnsi and then re-decoded by ConvertUTF8 a few
                // lines below.
                string retorno = Marshal.PtrToStringAnsi(ConsultarStatusOperacional(numeroSessao, codigoDeAtivacao.Trim()));

                if (string.IsNullOrEmpty(retorno))
                    return string.Format("0|{0}|99999|Retorno da DLL SAT-CFe inválido.||", numeroSessao);

                retorno = ConvertUTF8(retorno);

                // For a reply such as "42|10000|Resposta com sucesso|...", response[1] is "10000"
                // and the caller gets "1|42|10000|Resposta com sucesso|...".
                string[] response = retorno.Split('|');

                //10000 -> Retorno OK
                if (response[1].Equals("10000"))
                    return string.Format("1|{0}", retorno);
                else
                    return string.Format("0|{0}", retorno);
            }
            catch (Exception e)
            {
                return string.Format("0|{0}|99999|{1}||", numeroSessao, e.Message);
            }
        }

        /// <summary>
        /// Realiza o envio dos dados de venda - validar disparo com senha
        /// </summary>
        public async Task<object> WorkEnviarDadosVenda(dynamic input)
        {
            // dadosVenda goes to the DLL without trimming or validation; a null value is
            // marshalled as a null pointer.
            dynamic numeroSessao = input.numeroSessao;
            dynamic codigoDeAtivacao = input.codigoDeAtivacao;
            dynamic dadosVenda = input.dadosVenda;

            //Verifica a existência da dll SAT-CFe instalada
            if (EncontrouDll() == false)
                return string.Format("0|{0}|99999|DLL do SAT-CFe não encontrada.||", numeroSessao);

            //Verifica se informou o código de ativação
            if (string.IsNullOrEmpty(codigoDeAtivacao))
                return string.Format("0|{0}|99999|Código de Ativação não Informado.||", numeroSessao);

            // Covers failures from binding, the native call and the parse; the guard checks above
            // return before this point.
            try
            {
                // Only the activation code is trimmed before the call.
                string retorno = Marshal.PtrToStringAnsi(EnviarDadosVenda(numeroSessao, codigoDeAtivacao.Trim(), dadosVenda));

                if (string.IsNullOrEmpty(retorno))
                    return string.Format("0|{0}|99999|Retorno da DLL SAT-CFe inválido.||", numeroSessao);

                retorno = ConvertUTF8(retorno);

                // The success code 06000 is compared against the second field of the re-decoded
                // reply.
                string[] response = retorno.Split('|');

                //06000 -> Retorno OK
                if (response[1].Equals("06000"))
                    return string.Format("1|{0}", retorno);
                else
                    return string.Format("0|{0}", retorno);
            }
            catch (Exception e)
            {
                return string.Format("0|{0}|99999|{1}||", numeroSessao, e.Message);
            }
        }

        /// <summary>
        /// Realiza o envio da ultima venda para rotina de cancelamento
        /// </summary>
        public async Task<object> WorkCancelarUltimaVenda(dynamic input)
        {
            // Unlike the other wrappers, two of the inputs (activation code and key) are trimmed
            // before the native call.
            dynamic numeroSessao = input.numeroSessao;
            dynamic codigoDeAtivacao = input.codigoDeAtivacao;
            dynamic chave = input.chave;
            dynamic dadosCancelamento = input.dadosCancelamento;

            //Verifica a existência da dll SAT-CFe instalada
            if (EncontrouDll() == false)
                return string.Format("0|{0}|99999|DLL do SAT-CFe não encontrada.||", numeroSessao);

            //Verifica se informou o código de ativação
            if (string.IsNullOrEmpty(codigoDeAtivacao))
                return string.Format("0|{0}|99999|Código de Ativação não Informado.||", numeroSessao);
            // A null key makes chave.Trim() throw a runtime binder exception inside this block, so
            // it is reported as a "0|" line.
            try
            {
                // The key is trimmed here as well as the activation code; the cancellation data is
                // passed as given.
                string retorno = Marshal.PtrToStringAnsi(CancelarUltimaVenda(numeroSessao, codigoDeAtivacao.Trim(), chave.Trim(), dadosCancelamento));

                if (string.IsNullOrEmpty(retorno))
                    return string.Format("0|{0}|99999|Retorno da DLL SAT-CFe inválido.||", numeroSessao);

                retorno = ConvertUTF8(retorno);

                // A second field of 07000 gives the "1|" prefix, and any other code gives "0|"
                // with the DLL's text unchanged.
                string[] response = retorno.Split('|');

                //07000 -> Retorno OK
                if (response[1].Equals("07000"))
                    return string.Format("1|{0}", retorno);
                else
                    return string.Format("0|{0}", retorno);
            }
            catch (Exception e)
            {
                return string.Format("0|{0}|99999|{1}||", numeroSessao, e.Message);
            }
        }






        /* ----------------------------------------------- HOMOLOGACAO ----------------------------------------------- */

        /// <summary>
        /// Retorna a versão da dll do SAT-CFe.
        /// </summary>
        public string WorkVersaoDllSatHomologacao()
        {
            // Synchronous counterpart that also returns a fixed literal rather than asking the
            // DLL.
            return "1.0";
        }

        /// <summary>
        /// Realiza a validação de existência da Dll SAT.
        /// </summary>
        public bool EncontrouDllSATHomologacao()
        {
            // Same relative-path presence check as EncontrouDll, returned directly as a bool.
            if (File.Exists(SATDLL))
                return true;
            else
                return false;
        }

        /// <summary>
        ///  Realiza a geração de número de sessão para disparos de transação.
        /// </summary>
        public int WorkGerarSessaoHomologacao()
        {
            //Random
            Random rNum = new Random();

            //Return
            return rNum.Next(0, 999999);
        }

        /// <summary>
        /// Converte o texto para o formato UTF8.
        /// </summary>
        string ConvertUTF8Homologacao(string retorno)
        {
            // Encodes and decodes with the same UTF-8 encoding, so well-formed text comes back
            // unchanged (only unpaired surrogates become U+FFFD); unlike ConvertUTF8, it does not
            // undo UTF-8 bytes that were read as ANSI.
            var utfBytes = Encoding.UTF8.GetBytes(retorno);
            var msgUtf8 = Encoding.UTF8.GetString(utfBytes);

            return msgUtf8;
        }

        /// <summary>
        /// Realiza a consulta do status no SaT.
        /// </summary>
        public string WorkConsultarSatHomologacao(int numeroSessao)
        {
            //Verifica a existência da dll SAT-CFe instalada
            if (EncontrouDll() == false)
                return string.Format("0|{0}|99999|DLL do SAT-CFe não encontrada.||", numeroSessao);

            // The session number is a typed int here, so no runtime binding happens before or
            // during the native call.
            try
            {
                // Calls the same ConsultarSAT export as WorkConsultarSat; only the text conversion
                // step afterwards differs.
                string retorno = Marshal.PtrToStringAnsi(ConsultarSAT(numeroSessao));

                if (string.IsNullOrEmpty(retorno))
                    return string.Format("0|{0}|99999|Retorno da DLL SAT-CFe inválido.||", numeroSessao);

                // Because this conversion is a UTF-8 round trip, accented characters from a UTF-8
                // reply stay in their ANSI-read form, so this variant's text can differ from
                // WorkConsultarSat for the same reply.
                retorno = ConvertUTF8Homologacao(retorno);

                // Parsing and the 08000 success check match WorkConsultarSat, and a reply without
                // '|' ends in the catch below.
                string[] response = retorno.Split('|');

                //08000 -> Retorno OK
                if (response[1].Equals("08000"))
                    return string.Format("1|{0}", retorno);
                else
                    return string.Format("0|{0}", retorno);
            }
            catch (Exception e)
            {
                // Same local error layout as the async wrappers, with the exception message in the
                // message field.
                return string.Format("0|{0}|99999|{1}||", numeroSessao, e.Message);
            }
        }
    }
}
