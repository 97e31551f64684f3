/*
 * Imports JSON layout files into database tables named by the Importacao map, which each subclass
 * supplies as table name to file name or prefix. ImportarESalvar checks the import folder,
 * collects the matching files per table and hands them to ProcessarImportacao, which prepares each
 * table that has files and then calls ImportarArquivo. Each file is parsed by LeitorJson into one
 * dictionary per row; rows of most tables are updated when they already exist or inserted
 * otherwise, while deletion records and user rows take their own paths. A file that finishes
 * without an exception is deleted or moved by ImportadosComSucesso, and failures are written
 * through GravarLog while the loop goes on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using calviFen.Utils;
using Questor.Empresarial.Bibliotecas.Criptografias;
using System.Reflection;

namespace calviFen.StandAlone.Resources.Class.Abstract
{
    public abstract class ImportadorJson : ImportadorDeArquivos
    {
        /// <summary>
        /// Maps table name to file pattern: each key becomes the work table and each value is
        /// passed to ObterListaDeArquivos, so a value without "JSON" acts as a file-name prefix.
        /// </summary>
        public abstract Dictionary<string, string> Importacao { get; }

        /// <summary>
        /// Holds the parts of the current file's name without extension, split on '_' by
        /// StringToArrayOfString. ImportarArquivo reassigns it before each file, so overrides of
        /// ProcessarImportacaoDoArquivo can read it.
        /// </summary>
        public string[] DadosDoArquivo { get; set; }

        /// <summary>
        /// 	Classe de Importação - Construtor de Instancia;
        /// 	Cada classe filha tem suas propriedades do json mapeada para tabela.
        /// 	Essa classe lê os campos de uma tabela no BD e então cruza as informações entre o arquivo e essa tabela.
        /// </summary>
        public ImportadorJson()
        {

        }

        /// <summary>
        /// Executa a importação com base no schema informado nas propriedades.
        /// </summary>
        public virtual void ImportarESalvar()
        {
            try
            {
                // Checked first because Directory.GetFiles in ObterListaDeArquivos needs a folder.
                // The exception is caught below and only logged, so nothing is imported.
                if (string.IsNullOrWhiteSpace(Configuracoes.CaminhoImportacao))
                {
                    throw new ArgumentNullException("Caminho de Importação", "O Caminho da Importação é nulo ou vazio.");
                }

                // The error log folder lives under the process current directory, not under the
                // application base directory used by Globais; ImportarArquivo builds its log file
                // path there.
                if (!Directory.Exists(Environment.CurrentDirectory + "\\LogErros\\"))
                {
                    Directory.CreateDirectory(Environment.CurrentDirectory + "\\LogErros");
                }

                Dictionary<string, List<string>> arquivosParaImportacao = new Dictionary<string, List<string>>();
                // Keys of Importacao are unique, so Add cannot hit a duplicate. Every table gets
                // an entry, even one with an empty list, and ProcessarImportacao then skips the
                // empty ones.
                Importacao.ToList().ForEach(
                    importa => { arquivosParaImportacao.Add(importa.Key, ObterListaDeArquivos(importa.Value)); }
                );
                
                ProcessarImportacao(arquivosParaImportacao);
            }
            catch (Exception e)
            {
                this.GravarLog(e.Message, e.ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
        }

        protected void ProcessarImportacao(Dictionary<string, List<string>> ListaDeImportacao)
        {
            try
            {
                string tabelaParaImportacao;
                foreach (KeyValuePair<string, List<string>> KeyValue in ListaDeImportacao)
                {
                    // Tables without files are skipped entirely, so their key and foreign-key
                    // steps are not run.
                    if (KeyValue.Value.Count > 0)
                    {
                        tabelaParaImportacao = KeyValue.Key;
                        // Runs before ImportarArquivo for each table. The try wraps the whole
                        // foreach, so a throw here stops all remaining tables.
                        ObterChavesTabela(tabelaParaImportacao);
                        RemoverChaveEstrangeiraSeNaoForIntegracaoDeVendas(
                            tabelaParaImportacao);
                        ImportarArquivo(KeyValue.Key, KeyValue.Value);
                    }
                }
            }
            catch (Exception e)
            {
                this.GravarLog(e.Message, e.ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
        }

        private void RemoverChaveEstrangeiraSeNaoForIntegracaoDeVendas(string tabelaParaImportacao)
        {
            // IntegrarVendas is false unless a subclass overrides it, so by default
            // RemoverChaveEstrangeira runs for every imported table.
            if (!IntegrarVendas)
                RemoverChaveEstrangeira(tabelaParaImportacao);
        }

        public virtual bool IntegrarVendas { get { return false; } }

        private static List<Dictionary<string, object>> LeitorJson(string json)
        {

            var JsonDict = new List<Dictionary<string, object>>();

            try
            {

                // The first pass takes the first array whose path contains "row" and reads each
                // object element as one record. AllChildren is lazy, so the search stops at that
                // match.
                foreach (JObject result in
                         AllChildren(JObject.Parse(json)).First(c => c.Type == JTokenType.Array && c.Path.Contains("row")).Children<JObject>())
                {
                    var dict = PepararCampos(result);
                    JsonDict.Add(dict);
                }
            }
            catch
            {
                // Reached when the first pass throws, for example when First finds no array with
                // "row" in its path because a single record is stored as an object. The first
                // token of any type with "row" in its path is used instead, and a property holding
                // one object yields one record. A throw here goes to the caller.
                foreach (JObject result in
                         AllChildren(JObject.Parse(json)).First(c => c.Path.Contains("row")).Children<JObject>())
                {
                    var dict = PepararCampos(result);
                    JsonDict.Add(dict);
                }
            }

            return JsonDict;
        }

        private static Dictionary<string, object> PepararCampos(JObject result)
        {
            var dict = new Dictionary<string, object>();
            foreach (JProperty property in result.Properties())
            {
                // Empty, whitespace-only and JSON null values all become DBNull.Value. Every other
                // value, including numbers and nested objects, is stored as its ToString text.
                if (string.IsNullOrWhiteSpace(property.Value.ToString()))
                    dict.Add(property.Name, DBNull.Value);
                else
                    dict.Add(property.Name, property.Value.ToString());
            }
            return dict;
        }

        protected void ImportarArquivo(string TabelaDeTrabalho, List<string> ListaDeArquivos)
        {
            // A timestamp to the second gives a new name on each run; the same-second case is
            // handled by deleting an existing file below.
            string fileLog = $"{Environment.CurrentDirectory}\\LogErros\\Erros_{TabelaDeTrabalho}_Importacao_{DateTime.Now:yyyy-MM-dd_HHmmss}.txt";
            try
            {
                // The schema is read once per table and kept in TiposDeDadosDaTabela before any
                // file of that table is processed.
                TiposDeDadosDaTabela = ObterSchemaDaTabela(TabelaDeTrabalho);

                TabelaDeImportacao = TabelaDeTrabalho;
                // This counts files, not rows: three files with many rows each give 3.
                TotalDeRegistros = ListaDeArquivos.Count;

                if (File.Exists(fileLog))
                {
                    File.Delete(fileLog);
                }

                foreach (var arquivo in ListaDeArquivos)
                {
                    // Example: a file ...\TBL_PRODUTOS_001.JSON gives the name TBL_PRODUTOS_001,
                    // which is passed to StringToArrayOfString with '_'.
                    DadosDoArquivo = Path.GetFileNameWithoutExtension(arquivo).StringToArrayOfString('_');
                    ProcessarImportacaoDoArquivo(TabelaDeTrabalho, fileLog, arquivo);
                }
            }
            catch (Exception e)
            {
                this.GravarLog($"{DateTime.Now:yyyy-MM-dd HH:mm:ss};{TabelaDeTrabalho};{e.Message}", e.ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Processa os layouts .json e atualiza o banco de Dados;
        /// </summary>
        protected virtual void ProcessarImportacaoDoArquivo(string TabelaDeTrabalho, string fileLog, string arquivo)
        {
            try
            {
                // A file that has disappeared since it was listed is skipped silently and is not
                // moved.
                if (File.Exists(arquivo))
                {
                    string sJson;
                    using (var arquivoLeitura = new StreamReader(arquivo))
                    {
                        sJson = arquivoLeitura.ReadToEnd();
                        // An empty or whitespace-only file yields no rows but still reaches
                        // ImportadosComSucesso and is deleted or moved.
                        if (!string.IsNullOrWhiteSpace(sJson))
                        {
                            foreach (var fields in LeitorJson(sJson))
                            {
                                // Deletion records and users have their own handlers; every other
                                // table uses update-or-insert.
                                switch (TabelaDeTrabalho)
                                {
                                    case "TBL_PDV_STANDALONE_REGISTROS_EXCLUIDOS":
                                        ProcessarArquivoRegistrosExcluidos(TabelaDeTrabalho, fields);
                                        break;
                                    case "TBL_USUARIOS":
                                        ProcessarArquivoUsuarios(TabelaDeTrabalho, fields);
                                        break;
                                    default:
                                        var sqlDeExecucao = new StringBuilder();
                                        // Each row is checked against the table first, so a row
                                        // already present goes to Atualizar and only new rows get
                                        // an INSERT.
                                        if (VerificaSeRegistroExiste(TabelaDeTrabalho, fields))
                                        {
                                            Atualizar(TabelaDeTrabalho, fields);
                                        }
                                        else
                                        {
                                            // The column list and the value list both come from
                                            // ListaDeCamposOuValores over the same keys, with
                                            // false for names and true for values. The text
                                            // reaches Inserir together with fields.
                                            sqlDeExecucao.AppendLine(string.Format("INSERT INTO {0} ({1}) \n\tVALUES ({2})", TabelaDeTrabalho, ListaDeCamposOuValores(fields.Keys, ",", false), ListaDeCamposOuValores(fields.Keys, ",", true)));
                                            Inserir(TabelaDeTrabalho, sqlDeExecucao.ToString(), fields);
                                        }
                                        break;
                                }
                            }
                        }
                    }
                    // This sits inside the try, so it runs only when no exception reached this
                    // method during the file. A failed file stays in place and is listed again on
                    // the next run.
                    ImportadosComSucesso(arquivo);
                }
            }
            catch (Exception e)
            {
                this.GravarLog($"{DateTime.Now:yyyy-MM-dd HH:mm:ss};{TabelaDeTrabalho};{arquivo};{e.Message}", e.ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
        }

        private void ProcessarArquivoUsuarios(string tabelaDeTrabalho, Dictionary<string, object> field)
        {
            try
            {
                var criptografia = new CriptografiaServico();

                // The password is replaced by the output of Cifra before the update or insert, so
                // the ciphered value is what gets stored. A DBNull value becomes an empty string
                // through ToString.
                if (field.TryGetValue("DS_SENHA", out object senha))
                {
                    field["DS_SENHA"] = criptografia.Cifra(senha?.ToString());
                }

                if (VerificaSeRegistroExiste(tabelaDeTrabalho, field))
                {
                    Atualizar(tabelaDeTrabalho, field);
                }
                else
                {
                    var fieldsNames = string.Join(", ", field.Keys);
                    // Example: keys CD_USUARIO and DS_SENHA give INSERT INTO TBL_USUARIOS
                    // (CD_USUARIO, DS_SENHA) VALUES (@CD_USUARIO, @DS_SENHA), with the values
                    // passed separately in field.
                    var fieldsValues = string.Join(", ", field.Keys.Select(k => "@" + k));

                    var sqlDeExecucao = $"INSERT INTO {tabelaDeTrabalho} ({fieldsNames}) VALUES ({fieldsValues})";

                    Inserir(tabelaDeTrabalho, sqlDeExecucao, field);
                }
            }
            catch (Exception e)
            {
                this.GravarLog($"{DateTime.Now:yyyy-MM-dd HH:mm:ss};{tabelaDeTrabalho};{e.Message};", e.ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name);
                // Unlike the other handlers, this rethrows. One failed user row ends the whole
                // file, which ProcessarImportacaoDoArquivo then logs and does not move.
                throw;
            }
        }

        private void ProcessarArquivoRegistrosExcluidos(string TabelaDeTrabalho, Dictionary<string, object> dados)
        {
            try
            {
                // Both keys must be present. A missing key throws KeyNotFoundException, which is
                // only logged, and the next row continues.
                Excluir(dados["DS_TABELA"].ToString(), dados["DS_CHAVE_EXCLUIDA"].ToString());

                // Price-list items also get OrganizarSequencia for the price list whose code is
                // pulled from the deleted key.
                if (dados["DS_TABELA"].ToString().Equals("TBL_TABELA_PRECOS_ITENS"))
                {
                    OrganizarSequencia(dados["DS_TABELA"].ToString(), GetChaveCodigo(dados["DS_CHAVE_EXCLUIDA"].ToString(), "CD_TABELA_PRECO"));
                }

            }
            catch (Exception e)
            {
                this.GravarLog($"{DateTime.Now:yyyy-MM-dd HH:mm:ss};{TabelaDeTrabalho};{e.Message};", e.ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Finds chave in the where text and rebuilds it as "chave = code". Each position i is
        /// tested for a window of chave's length that contains chave. When one does, characters
        /// from index chave.Length onward pass through OnlyNumbers into cod until " AND" or " OR "
        /// starts there. Example: "CD_TABELA_PRECO = 12 AND CD_PRODUTO = 5" with CD_TABELA_PRECO
        /// stops at index 20 and returns "CD_TABELA_PRECO = 12" when OnlyNumbers keeps only digits.
        /// </summary>
        private string GetChaveCodigo(string where, string chave)
        {
            //"CD_TABELA_PRECO = xxxxx AND CD_PRODUTO = xxxxxxxxx"<-Valor padrão de exclusão para tabela preço
            string cod = "";

            for (int i = 0; i < where.Length - 1; i++)
            {
                if (where.ToUpper().Substring(i, chave.Length).Contains(chave.ToUpper()))
                {
                    for (int c = chave.Length; c < where.Length; c++)
                    {
                        if (where.ToUpper().Substring(c, 4).Equals(" AND") || where.ToUpper().Substring(c, 4).Equals(" OR "))
                        {
                            break;
                        }

                        cod += where[c].OnlyNumbers();
                    }
                }
                // Stops at the first position that produced any characters. If none do, the result
                // is chave followed by " = " and nothing else.
                if (!cod.Equals(""))
                    break;
            }

            return $"{chave} = {cod}";
        }

        private void ImportadosComSucesso(string arquivo)
        {
            try
            {
                // CaminhoExportacao is joined directly with ImportadosSucesso, so it needs a
                // trailing separator for this to name a subfolder.
                string pathDestino = $"{Configuracoes.CaminhoExportacao}ImportadosSucesso";
                string nomeArquivo = Path.GetFileName(arquivo);
                string destinoEArquivo = $"{pathDestino}\\{nomeArquivo}";

                string arquivoExtensao = Path.GetExtension(arquivo);

                // The comparison is case-sensitive: only an extension spelled .JSON is deleted.
                // Any other spelling, such as .json, is moved to ImportadosSucesso and replaces a
                // file of the same name there.
                if (".JSON".Equals(arquivoExtensao))
                {
                    if (File.Exists(arquivo))
                    {
                        File.Delete(arquivo);
                    }
                }
                else
                {
                    if (!Directory.Exists(pathDestino))
                        Directory.CreateDirectory(pathDestino);

                    if (File.Exists(destinoEArquivo))
                    {
                        File.Delete(destinoEArquivo);
                    }

                    File.Move(arquivo, destinoEArquivo);
                }
            }
            catch (Exception e)
            {
                this.GravarLog(e.Message, e.ToString(), MethodBase.GetCurrentMethod().Name);
            }
        }

        #region AllChildren
        /// <summary>
        /// Walks the tree depth-first, yielding each parent before its descendants. Tokens are
        /// produced lazily, so a First call can stop early.
        /// </summary>
        private static IEnumerable<JToken> AllChildren(JToken json)
        {
            foreach (var c in json.Children())
            {
                yield return c;
                foreach (var cc in AllChildren(c))
                {
                    yield return cc;
                }
            }
        }
        #endregion

        /// <summary>
        /// Método responsável por obter a lista de arquivos de determinado layout
        /// preferencialmente .json para integração ao banco de dados do Gerenciador
        /// </summary>
        /// <param name="arquivo">Nome ou prefixo do arquivo.</param>
        #region ObterListaDeArquivos

        /// <summary>
        /// Obtém a lista de arquivos de um diretório, porém aprimorando esse métodos para buscar e intercalar 
        /// entre os SubDiretórios existentes também;
        /// </summary>
        /// <returns>
        /// Retorna uma lista de String;
        /// </returns>
        protected virtual List<string> ObterListaDeArquivos(string arquivo)
        {
            // A pattern that already contains "JSON" (case-sensitive) is used as given. Otherwise
            // it becomes a prefix, so TBL_PRODUTOS gives TBL_PRODUTOS*.JSON. Subfolders are
            // searched too.
            return Directory.GetFiles(Configuracoes.CaminhoImportacao,
                arquivo.Contains("JSON") ? arquivo : $"{arquivo}*.JSON", SearchOption.AllDirectories).ToList();
        }
        #endregion
    }
}
