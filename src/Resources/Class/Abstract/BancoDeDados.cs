/*
 * Provides a base for table-level SQL Server access: the constructor reads server, database, user
 * and password from a configuration XML file into a connection string, and each read of CnBanco
 * opens a new connection from it. Before using the CRUD methods, callers load a table's key
 * columns into Chaves with ObterChavesTabela and its column types into TiposDeDadosDaTabela, a map
 * that ObterSchemaDaTabela can build. The CRUD methods look up both by table and column name.
 * Insert, update and the existence check bind each field as a parameter typed from that map, while
 * table names and clauses go directly into the SQL text. Errors are written to a log table through
 * GravarLog, which uses its own connection.
 */
using calviFen.StandAlone.Resources.Class.Helpers;
using calviFen.Utils.Extensions;
using Questor.Empresarial.Bibliotecas;
using Questor.Empresarial.Bibliotecas.Criptografias;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;

namespace calviFen.StandAlone.Resources.Class.Abstract
{
    public abstract class BancoDeDados
    {
        /// <summary>
        /// Servidor, NomeBanco, Usuario and Senha are filled from the ip, bd, user and password
        /// elements of the configuration file, and stay empty when that file is absent.
        /// </summary>
        public string Servidor { get; private set; } = string.Empty;
        public string Usuario { get; private set; } = string.Empty;
        public string Senha { get; private set; } = string.Empty;
        public string NomeBanco { get; private set; } = string.Empty;
        protected DataRowCollection ConsultaDaTabela;
        /// <summary>
        /// Built once in the constructor; it stays null when the configuration file does not exist.
        /// </summary>
        protected string ConnectionString { get; private set; }
        /// <summary>
        /// Maps column names to SQL types; the CRUD methods index it with every field and key
        /// column they bind, so a name missing from it throws KeyNotFoundException.
        /// </summary>
        protected Dictionary<string, SqlDbType> TiposDeDadosDaTabela { get; set; }
        /// <summary>
        /// Holds the key columns of the table loaded last by ObterChavesTabela; Atualizar, Inserir
        /// and VerificaSeRegistroExiste filter it by table name.
        /// </summary>
        public List<ChavePrimaria> Chaves { get; protected set; }
        /// <summary>
        /// Each evaluation opens a brand new connection just to read its state and then disposes
        /// it, so this reports whether a connection can be opened now.
        /// </summary>
        public bool IsOpen => ConnectionIsOpen();

        /// <summary>
        /// Connects or returns a connection.Thats it.
        /// </summary>

        public SqlConnection CnBanco => CriarConexaoComBancoDeDados();

        public BancoDeDados()
        {
            // The connection string is read only here, so later edits to the configuration file
            // are not seen by an existing instance.
            CriarStringDeConexao();
        }

        //Metodo para criar a string por onde será criada a conexão com o BD
        private void CriarStringDeConexao()
        {
            // When the configuration file is absent, ConnectionString stays null, and every
            // CnBanco access then fails to open and yields null.
            CriptografiaServico cry = new CriptografiaServico();

            //Verifica se existe o arquivo
            if (System.IO.File.Exists(Globais.DsCaminhoArquivoConfiguracaoEmpresarial))
                ConnectionString = CarregarXmlDeConfiguracao(cry);
        }

        //Metodo que carrega o arquivo de configuração do Questor
        private string CarregarXmlDeConfiguracao(CriptografiaServico cry)
        {
            var readerConfig = new XmlTextReader(Globais.DsCaminhoArquivoConfiguracaoEmpresarial);
            // External references in the configuration file are not resolved.
            readerConfig.XmlResolver = null;
            // Every node is visited and ReadString returns the element's text; if an element name
            // appears more than once, the last value read wins.
            while (readerConfig.Read())
            {
                if (readerConfig.Name == "ip")
                    Servidor = readerConfig.ReadString();

                if (readerConfig.Name == "bd")
                    NomeBanco = readerConfig.ReadString();

                if (readerConfig.Name == "user")
                    Usuario = readerConfig.ReadString();

                // The stored password text goes through the crypto service's clsCrypto with false
                // before it is used in the connection string.
                if (readerConfig.Name == "password")
                    Senha = cry.clsCrypto(readerConfig.ReadString(), false);
            }

            // Example: ip SRV01 and bd LOJA give "Server=SRV01;Database=LOJA;User
            // Id=...;Password=...;" followed by pool limits of 3000 maximum and 10 minimum
            // connections.
            return $"Server={Servidor};Database={NomeBanco};User Id={Usuario};Password={Senha};Max Pool Size=3000;Min Pool Size=10;";
        }


        //Metodo que faz a conexão com o banco
        private SqlConnection CriarConexaoComBancoDeDados()
        {
            SqlConnection conexao;
            try
            {
                // Every call creates and opens a new connection, which the caller then owns and
                // must close or dispose.
                conexao = new SqlConnection(ConnectionString);
                conexao.Open();
            }
            catch (Exception ex)
            {
                // An open failure is reported only to Trace, and null is returned instead of an
                // exception.
                Trace.WriteLine(ex.ToString());
                conexao = null;
            }
            return conexao;
        }

        //Metodo que carrega a lista de chaves primárias do banco de dados
        protected void ObterChavesTabela(string nomeDaTabela)
        {

            // Single quotes in the table name are doubled before it replaces the @Tabela text in
            // the resource query. The query is built even for the fixed tables below but only run
            // at the end.
            var query = Properties.Resources.queryChavesPrimarias.Replace("@Tabela", nomeDaTabela?.Replace("'", "''"));

            // Three tables get fixed key lists without querying the database. The ordinal,
            // case-sensitive comparison means a differently cased name falls through to the query.
            if ("TBL_MATERIAIS_ESTOQUE".Equals(nomeDaTabela))
            {
                Chaves = new List<ChavePrimaria>();
                ChavePrimaria obj = new ChavePrimaria(nomeDaTabela, "CD_MATERIAL", false);
                Chaves.Add(obj);

                obj = new ChavePrimaria(nomeDaTabela, "CD_FILIAL", false);
                Chaves.Add(obj);

                return;
            }

            if ("TBL_FINANCEIRO_TITULOS_ARECEBER_PARCELAS".Equals(nomeDaTabela))
            {
                Chaves = new List<ChavePrimaria>();
                // This is the only key marked as identity here, which makes Inserir switch
                // IDENTITY_INSERT on for this table.
                ChavePrimaria obj = new ChavePrimaria(nomeDaTabela, "CD_ID", true);
                Chaves.Add(obj);

                return;
            }

            if ("TBL_IMPOSTOS".Equals(nomeDaTabela))
            {
                Chaves = new List<ChavePrimaria>();
                ChavePrimaria obj = new ChavePrimaria(nomeDaTabela, "CD_EMPRESA", false);
                Chaves.Add(obj);

                obj = new ChavePrimaria(nomeDaTabela, "CD_TRIBUTACAO", false);
                Chaves.Add(obj);

                return;
            }

            // ToList forces the deferred GetData iteration to run now, so its connection opens and
            // closes inside this call. Chaves is replaced, not appended to, so only the last
            // loaded table's keys remain.
            Chaves = GetData(query: query, parameterizer: null,
                    selector: r => new ChavePrimaria(r.To<string>("Tabela"), r.To<string>("Coluna"), r.To<bool>("Identity"))
                )
                .ToList();
        }

        //Metodo que verifica se a conexão está aberta
        private bool ConnectionIsOpen()
        {
            using (SqlConnection conexao = CnBanco)
                return conexao.State == ConnectionState.Open;
        }

        ////Metodo que pega o Schema da tabela
        [Description("Obter Schema da Tabela")]
        protected Dictionary<string, SqlDbType> ObterSchemaDaTabela(string tabela)
        {
            Dictionary<string, SqlDbType> schema = new Dictionary<string, SqlDbType>();
            SqlCommand cmd = null;

            try
            {
                // CreateCommand runs on a freshly opened connection; the finally block closes that
                // same connection through cmd.Connection.
                cmd = CnBanco.CreateCommand();
                {
                    // TOP 0 returns no rows, but the reader still carries the column metadata,
                    // which GetSchemaTable exposes as one row per column.
                    cmd.CommandText = $"SELECT TOP 0 * FROM {tabela}";
                    cmd.CommandType = CommandType.Text;
                }

                SqlDataReader reader = cmd.ExecuteReader();
                DataTable dt = reader.GetSchemaTable();
                // Column names are uppercased to form the keys, and each CLR DataType is mapped to
                // a SqlDbType by the GetDbType extension. Two names that are equal after
                // uppercasing make Add throw.
                foreach (DataRow r in dt.Rows)
                    schema.Add(r.Field<string>("ColumnName").ToUpper(), r.Field<Type>("DataType").GetDbType());
            }
            catch (Exception ex)
            {
                // On any error the map built so far, possibly empty, is returned instead of an
                // exception.
                GravarLog(ex.Message, ex.ToString(), MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                cmd?.Connection.Close();
            }

            return schema;
        }

        //Metodo que pegar a descrição do método em execução
        protected string ObterDescricaoDoMetodo(MethodBase Metodo)
        {
            string DescricaoDoMetodoEmExecucao = string.Empty;
            try
            {
                // Takes the first DescriptionAttribute, including inherited ones. A method without
                // one makes the [0] index throw, which is logged, and the method's own name is
                // returned instead; for Atualizar the result is "Atualização de Dados".
                DescricaoDoMetodoEmExecucao = ((DescriptionAttribute)(Metodo.GetCustomAttributes(typeof(DescriptionAttribute), true)[0])).Description;
            }
            catch (Exception ex)
            {
                GravarLog(ex.Message, ex.ToString(), MethodBase.GetCurrentMethod().Name);
            }
            return string.IsNullOrWhiteSpace(DescricaoDoMetodoEmExecucao) ? Metodo.Name : DescricaoDoMetodoEmExecucao;
        }

        #region CRUD

        //Metodo de atualização de tabelas
        [Description("Atualização de Dados")]
        protected virtual void Atualizar(string tabela, Dictionary<string, object> dados)
        {
            // ClausulaSet collects "COL = @COL_NEWVALUE" pairs; the _NEWVALUE suffix keeps these
            // parameters apart from the plain @COL key parameters added for WHERE.
            StringBuilder ClausulaSet = new StringBuilder();
            StringBuilder ClausulaWhere = new StringBuilder();
            var valor = string.Empty;
            SqlCommand cmd = null;

            try
            {
                cmd = CnBanco.CreateCommand();

                // Key columns come from Chaves, so ObterChavesTabela must have been called for
                // this table beforehand.
                var chaves = Chaves.Where(t => tabela.Equals(t.Tabela)).ToList();
                foreach (var item in dados)
                {
                    try
                    {
                        // A field is left out of SET when any key column's name contains the field
                        // name as a substring; for example, key CD_FILIAL excludes field
                        // CD_FILIAL.
                        if (chaves.Any(t2 => t2.Coluna.Contains(item.Key)))
                            continue;

                        // EhIdentity opens a separate connection for each field checked, and
                        // identity columns are kept out of SET even when they are not keys.
                        if (EhIdentity(tabela, item.Key))
                            continue;

                        // The first pair has no separator and later ones get ",\n\t", giving e.g.
                        // "A = @A_NEWVALUE,\n\tB = @B_NEWVALUE".
                        if (string.IsNullOrEmpty(ClausulaSet.ToString()))
                            ClausulaSet.Append(string.Format("{0} = {1}", item.Key, $"@{item.Key}_NEWVALUE"));
                        else
                            ClausulaSet.Append(",\n").Append($"\t{item.Key} = @{item.Key}_NEWVALUE");

                        // The dictionary lookup is case-sensitive, so with a map from
                        // ObterSchemaDaTabela the field names must arrive in uppercase.
                        if (TiposDeDadosDaTabela[item.Key] == SqlDbType.Bit)
                        {
                            // The strings "1" and "0" map to true and false. Any other value is
                            // true only when its ToString is "True", as for a bool true or the
                            // string "True".
                            if ("1".Equals(item.Value) || "0".Equals(item.Value))
                            {
                                cmd.Parameters.Add(new SqlParameter
                                {
                                    ParameterName = $"@{item.Key}_NEWVALUE",
                                    SqlDbType = TiposDeDadosDaTabela[item.Key],
                                    Value = item.Value.ToString().Equals("1")
                                });
                            }
                            else
                            {
                                cmd.Parameters.Add(new SqlParameter
                                {
                                    ParameterName = $"@{item.Key}_NEWVALUE",
                                    SqlDbType = TiposDeDadosDaTabela[item.Key],
                                    Value = item.Value.ToString().Equals("True")
                                }
                                );
                            }
                        }
                        else if (TiposDeDadosDaTabela[item.Key] == SqlDbType.Decimal || TiposDeDadosDaTabela[item.Key] == SqlDbType.Real)
                        {
                            // Decimal and real values are sent as text with the comma turned into
                            // a dot and no SqlDbType set, so "12,5" is sent as "12.5" and
                            // converted by the server.
                            valor = item.Value.ToString().Replace(",", ".");

                            cmd.Parameters.Add(new SqlParameter
                            {
                                ParameterName = $"@{item.Key}_NEWVALUE",
                                Value = valor
                            });
                        }
                        else
                        {
                            // Blank text becomes DBNull, so an empty string clears the column.
                            if (string.IsNullOrWhiteSpace(item.Value.ToString()))
                            {
                                cmd.Parameters.Add(new SqlParameter
                                {
                                    ParameterName = $"@{item.Key}_NEWVALUE",
                                    SqlDbType = TiposDeDadosDaTabela[item.Key],
                                    Value = DBNull.Value
                                });
                            }
                            else
                            {
                                cmd.Parameters.Add(new SqlParameter
                                {
                                    ParameterName = $"@{item.Key}_NEWVALUE",
                                    SqlDbType = TiposDeDadosDaTabela[item.Key],
                                    Value = item.Value.ToString()
                                }
                                );
                            }
                        }



                    }
                    catch (Exception e)
                    {
                        // The log names the failing field, and the rethrow lets the outer handler
                        // log the error a second time and pass it on to the caller.
                        GravarLog($"Erro durando a tentativa de {ObterDescricaoDoMetodo(MethodBase.GetCurrentMethod())}. O Campo: {item.Key} gerou o erro {e.Message}", e.ToString(), MethodBase.GetCurrentMethod().Name);
                        throw;
                    }
                }


                // Every key column of the table goes into WHERE, and dados must hold its value or
                // the indexer throws. These parameters are named @COL without a suffix.
                foreach (var item in Chaves.Where(t => tabela.Equals(t.Tabela)).ToList())
                {
                    try
                    {

                        if (string.IsNullOrEmpty(ClausulaWhere.ToString()))
                            ClausulaWhere.Append(string.Format("{0} = {1}", item.Coluna, $"@{item.Coluna}"));
                        else
                            ClausulaWhere.Append(string.Format("\n\tAND {0} = {1}", item.Coluna, $"@{item.Coluna}"));

                        // Key values follow the SET rules except that for Bit only the string "1"
                        // counts as true, and blank text is not turned into DBNull.
                        if (TiposDeDadosDaTabela[item.Coluna] == SqlDbType.Bit)
                        {
                            cmd.Parameters.Add(new SqlParameter
                            {
                                ParameterName = $"@{item.Coluna}",
                                SqlDbType = TiposDeDadosDaTabela[item.Coluna],
                                Value = "1".Equals(dados[item.Coluna])
                            });
                        }
                        else if (TiposDeDadosDaTabela[item.Coluna] == SqlDbType.Decimal || TiposDeDadosDaTabela[item.Coluna] == SqlDbType.Real)
                        {
                            cmd.Parameters.Add(new SqlParameter
                            {
                                ParameterName = $"@{item.Coluna}",
                                Value = dados[item.Coluna].ToString().Replace(",", ".")
                            });
                        }
                        else
                        {
                            cmd.Parameters.Add(new SqlParameter
                            {
                                ParameterName = $"@{item.Coluna}",
                                SqlDbType = TiposDeDadosDaTabela[item.Coluna],
                                Value = dados[item.Coluna]
                            }
                            );
                        }

                    }
                    catch (Exception e)
                    {
                        GravarLog($"Erro durando a tentativa de {ObterDescricaoDoMetodo(MethodBase.GetCurrentMethod())}. O Campo: {item.Coluna} gerou o erro: {e.Message}.", e.ToString(), MethodBase.GetCurrentMethod().Name);
                        throw;
                    }
                }

                // Example for TBL_IMPOSTOS: "UPDATE TBL_IMPOSTOS SET VL = @VL_NEWVALUE \nWHERE
                // CD_EMPRESA = @CD_EMPRESA\n\tAND CD_TRIBUTACAO = @CD_TRIBUTACAO".
                cmd.CommandText = $"UPDATE {tabela} SET {ClausulaSet} \nWHERE {ClausulaWhere}";
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                GravarLog(ex.Message, ex.ToString(), MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                // Closes the connection that CnBanco opened when cmd was created.
                cmd?.Connection.Close();
            }

        }

        //Metodo de consulta de tabelas
        protected virtual SqlDataReader Consultar(string tabela)
        {
            SqlDataReader rs = null;
            try
            {
                SqlCommand cmd = CnBanco.CreateCommand();

                cmd.CommandText = $"SELECT * FROM dbo.{tabela}";
                // CloseConnection ties the connection's life to the returned reader, so the caller
                // must close the reader. On error the error is logged and null is returned.
                rs = cmd.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (Exception ex)
            {
                GravarLog(ex.Message, ex.ToString(), MethodBase.GetCurrentMethod().Name);
            }

            return rs;
        }

        //Metodo que verificar se registro existe no banco .
        protected virtual bool VerificaSeRegistroExiste(string tabela, Dictionary<string, object> dados)
        {
            var existe = false;
            // Tracks the key column being bound so that a failure log can name it.
            var ColunaAtual = string.Empty;
            SqlCommand cmd = null;

            try
            {
                cmd = CnBanco.CreateCommand();
                StringBuilder clausulaWhere = new StringBuilder();

                foreach (var item in Chaves.Where(t => tabela.Equals(t.Tabela)).ToList())
                {
                    ColunaAtual = item.Coluna;

                    if (string.IsNullOrEmpty(clausulaWhere.ToString()))
                        clausulaWhere.Append(string.Format("{0} = {1}", item.Coluna, $"@{item.Coluna}")).AppendLine();
                    else
                        clausulaWhere.Append(string.Format("AND {0} = {1}", item.Coluna, $"@{item.Coluna}")).AppendLine();

                    if (TiposDeDadosDaTabela[item.Coluna] == SqlDbType.Bit)
                    {
                        cmd.Parameters.Add(new SqlParameter
                        {
                            ParameterName = $"@{item.Coluna}",
                            SqlDbType = TiposDeDadosDaTabela[item.Coluna],
                            Value = "1".Equals(dados[item.Coluna])
                        });
                    }
                    else if (TiposDeDadosDaTabela[item.Coluna] == SqlDbType.Decimal || TiposDeDadosDaTabela[item.Coluna] == SqlDbType.Real)
                    {
                        cmd.Parameters.Add(new SqlParameter
                        {
                            ParameterName = $"@{item.Coluna}",
                            Value = dados[item.Coluna].ToString().Replace(",", ".")
                        });
                    }
                    else
                    {
                        cmd.Parameters.Add(new SqlParameter
                        {
                            ParameterName = $"@{item.Coluna}",
                            SqlDbType = TiposDeDadosDaTabela[item.Coluna],
                            Value = dados[item.Coluna]
                        }
                        );
                    }

                }

                // Each condition ends with a line break from AppendLine, e.g. "CD_MATERIAL =
                // @CD_MATERIAL\nAND CD_FILIAL = @CD_FILIAL\n" for TBL_MATERIAIS_ESTOQUE.
                cmd.CommandText = $"SELECT * FROM {tabela} WHERE {clausulaWhere}";
                // True when at least one row matches the key values.
                existe = cmd.ExecuteReader().HasRows;

            }
            catch (Exception ex)
            {
                // Any error, including a key value missing from dados, is logged and the method
                // answers false.
                GravarLog($"Campo: {ColunaAtual};{ex.Message}", ex.ToString(), MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                cmd?.Connection.Close();
            }

            return existe;
        }
        //Metodo de remoção de chaves estrangeiras
        [Description("Remoção de Chave Estrangeira")]
        protected virtual void RemoverChaveEstrangeira(string tabela)
        {
            SqlDataReader rs = null;
            try
            {

                // The catalog query yields one "ALTER TABLE ... DROP CONSTRAINT ..." statement for
                // each foreign key declared on the table, matched by object name without a schema.
                SqlCommand sql = new SqlCommand("SELECT 'ALTER TABLE ' + OBJECT_NAME(Parent_Object_ID) + ' DROP CONSTRAINT ' + Name as Comando FROM SYS.FOREIGN_KEYS WHERE OBJECT_NAME(Parent_Object_ID) = @Tabela",
                    this.CnBanco);
                // A null table name becomes an empty string, which matches no foreign key.
                sql.Parameters.AddWithValue("@Tabela", tabela ?? string.Empty);

                rs = sql.ExecuteReader(CommandBehavior.CloseConnection);

                while (rs.Read())
                {
                    // Each statement runs on a fresh connection from CnBanco while the reader
                    // keeps its own, and the using block closes that fresh connection afterwards.
                    SqlCommand cmd = CnBanco.CreateCommand();
                    cmd.CommandText = rs[0].ToString();
                    using (cmd.Connection)
                        cmd.ExecuteNonQuery();
                }

                rs.Close();
            }
            catch (Exception ex)
            {
                // Errors are only logged, so constraints dropped before a failure stay dropped.
                GravarLog(ex.Message, ex.ToString(), MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                rs?.Close();
            }
        }

        //Metodo que deleta registro do banco de dados
        [Description("Deleção de Dados")]
        protected virtual void Excluir(string tabela, string Clausula)
        {
            try
            {
                // Clausula is appended verbatim after WHERE and must be complete condition text.
                // The connection is disposed after the delete, and errors are only logged.
                using (SqlConnection conexao = this.CnBanco)
                    new SqlCommand("DELETE FROM dbo." + tabela + " WHERE " + Clausula, conexao).ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                GravarLog(ex.Message, ex.ToString(), MethodBase.GetCurrentMethod().Name);
            }
        }

        //Metodo que organiza a sequência da tabela
        [Description("Organizar Sequência de Itens")]
        protected virtual void OrganizarSequencia(string tabela, string clausula)
        {
            SqlDataReader rs = null;
            try
            {
                // Reads the rows matching clausula without ORDER BY, so the numbering follows the
                // order in which the server returns them.
                SqlCommand comando = new SqlCommand($"SELECT * FROM dbo.{tabela} WHERE {clausula}", this.CnBanco);
                SqlCommand cmd;
                rs = comando.ExecuteReader(CommandBehavior.CloseConnection);

                // Example: rows with CD_ITEM 3, 7 and 9, read in that order, become 1, 2 and 3.
                int i = 1;

                while (rs.Read())
                {
                    cmd = new SqlCommand("", this.CnBanco);
                    // Each update finds its row by clausula plus the current CD_ITEM and runs on
                    // its own new connection, which the using block closes.
                    cmd.CommandText = $"UPDATE dbo.{tabela} SET CD_ITEM = {i} WHERE {clausula} AND CD_ITEM = @CD_ITEM_ATUAL";
                    cmd.Parameters.AddWithValue("@CD_ITEM_ATUAL", rs["CD_ITEM"]);
                    using (cmd.Connection)
                        cmd.ExecuteNonQuery();
                    i++;
                }

            }
            catch (Exception ex)
            {
                GravarLog(ex.Message, ex.ToString(), MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                rs?.Close();
            }
        }

        //Metodo que faz inserção de dados na tabela
        [Description("Inserção de Dados")]
        protected virtual void Inserir(string tabela, string SqlQuery, Dictionary<string, object> dados)
        {
            bool possuiIdentity = false;
            var valor = string.Empty;
            SqlCommand cmd = null;
            try
            {
                cmd = CnBanco.CreateCommand();

                // Only key columns flagged as identity in Chaves count here.
                possuiIdentity = Chaves.Any(t => t.Tabela == tabela && t.Identity);

                // IDENTITY_INSERT applies per session, so switching it on, inserting and switching
                // it off all reuse cmd and its single connection. TBL_MATERIAIS_DADOS_ADICIONAIS
                // is excluded.
                if (tabela != "TBL_MATERIAIS_DADOS_ADICIONAIS" && possuiIdentity)
                {
                    cmd.CommandText = $"SET IDENTITY_INSERT DBO.{tabela} ON;";
                    cmd.ExecuteNonQuery();
                }

                // SqlQuery comes from the caller and must reference one @KEY parameter for each
                // entry in dados; ListaDeCamposOuValores with parametro true builds lists of that
                // form.
                cmd.CommandText = SqlQuery;

                foreach (var item in dados)
                {
                    try
                    {
                        if (TiposDeDadosDaTabela[item.Key] == SqlDbType.Bit)
                        {
                            // Unlike in Atualizar, the fallback compares the value object itself
                            // with the string "True", so only a string value can yield true.
                            if ("1".Equals(item.Value) || "0".Equals(item.Value))
                            {
                                cmd.Parameters.Add(new SqlParameter
                                {
                                    ParameterName = $"@{item.Key}",
                                    SqlDbType = TiposDeDadosDaTabela[item.Key],
                                    Value = "1".Equals(item.Value)
                                });
                            }
                            else
                            {
                                cmd.Parameters.Add(new SqlParameter
                                {
                                    ParameterName = $"@{item.Key}",
                                    SqlDbType = TiposDeDadosDaTabela[item.Key],
                                    Value = "True".Equals(item.Value)
                                }
                                );
                            }
                        }
                        else if (TiposDeDadosDaTabela[item.Key] == SqlDbType.Decimal || TiposDeDadosDaTabela[item.Key] == SqlDbType.Real)
                        {
                            valor = item.Value.ToString().Replace(",", ".");

                            cmd.Parameters.Add(new SqlParameter
                            {
                                ParameterName = $"@{item.Key}",
                                Value = valor
                            });
                        }
                        else if (TiposDeDadosDaTabela[item.Key] == SqlDbType.DateTime || TiposDeDadosDaTabela[item.Key] == SqlDbType.DateTime2)
                        {
                            DateTime dataFormatada;
                            valor = item.Value.ToString();

                            if (!string.IsNullOrWhiteSpace(valor))
                            {
                                // Non-blank text is parsed with Convert.ToDateTime and sent back
                                // as DateTime.ToString text without an SqlDbType, both in the
                                // current culture. Blank text becomes DBNull.
                                dataFormatada = Convert.ToDateTime(valor);

                                cmd.Parameters.Add(new SqlParameter
                                {
                                    ParameterName = $"@{item.Key}",
                                    Value = dataFormatada.ToString()
                                });
                            }
                            else
                            {
                                cmd.Parameters.Add(new SqlParameter
                                {
                                    ParameterName = $"@{item.Key}",
                                    Value = DBNull.Value
                                });
                            }
                        }
                        else
                        {
                            // Other types pass the value object unchanged under the mapped
                            // SqlDbType.
                            cmd.Parameters.Add(new SqlParameter
                            {
                                ParameterName = $"@{item.Key}",
                                SqlDbType = TiposDeDadosDaTabela[item.Key],
                                Value = item.Value
                            }
                            );
                        }
                    }
                    catch (Exception e)
                    {
                        // Rewraps the error in a plain Exception whose message names the field;
                        // the original exception is not attached as its inner exception.
                        throw new Exception($"Erro no Campo: {item.Key} - {e.Message}");
                    }
                }

                cmd.ExecuteNonQuery();

                // IDENTITY_INSERT is switched back off only when the insert succeeded.
                if (tabela != "TBL_MATERIAIS_DADOS_ADICIONAIS" && possuiIdentity)
                {
                    cmd.CommandText = $"SET IDENTITY_INSERT DBO.{tabela} OFF;";
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                GravarLog(ex.Message, ex.ToString(), MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                cmd?.Connection.Close();
            }

        }

        #endregion

        //Metodo de Gravar Log no BD
        public void GravarLog(string Erro, string ErroCompleto, string Funcao)
        {
            try
            {
                // Each log entry uses its own connection and a local DateTime.Now timestamp.
                using (SqlConnection conexao = this.CnBanco)
                    new SqlCommand(
                            "INSERT INTO dbo.TBL_PDV_LOG_STANDALONE (DS_ERRO, DS_ERRO_COMPLETO, DS_FUNCAO,DT_CADASTRO) " +
                            "VALUES (@DS_ERRO, @DS_ERRO_COMPLETO, @DS_FUNCAO, @DT_CADASTRO)",
                            conexao)
                    {
                        Parameters =
                        {
                            new SqlParameter {ParameterName = "@DS_ERRO", Value = Erro},
                            new SqlParameter {ParameterName = "@DS_ERRO_COMPLETO", Value = ErroCompleto},
                            new SqlParameter {ParameterName = "@DS_FUNCAO", Value = Funcao},
                            new SqlParameter {ParameterName = "@DT_CADASTRO", Value = DateTime.Now}
                        }
                    }.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // A failure to write the log goes only to Trace, so callers inside catch blocks
                // are not interrupted by it.
                Trace.WriteLine(ex.ToString());
            }
        }

        //Metodo que executa uma consulta e projeta cada registro retornado
        public IEnumerable<T> GetData<T>(string query, Action<IDbCommand> parameterizer, Func<IDataRecord, T> selector)
        {
            // As an iterator, this body runs only once enumeration starts. The connection opens at
            // the first MoveNext and closes when enumeration ends or the enumerator is disposed.
            using (var conexao = CnBanco)
            using (var cmd = conexao.CreateCommand())
            {
                // A null parameterizer is skipped; otherwise it can add parameters to the command
                // before its text is set.
                parameterizer?.Invoke(cmd);
                cmd.CommandText = query;
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        yield return selector(r);
            }
        }

        //Metodo que monta uma lista de campos ou valores passados como parametro
        public string ListaDeCamposOuValores<T>(IEnumerable<T> enumerable, string separador = ",", bool parametro = false)
        {
            List<T> lista = new List<T>(enumerable);

            // Example: ["A","B"] gives "A, B", with the separator followed by a space.
            if (!parametro)
                return String.Join($"{separador} ", lista.ToArray());

            // Example: ["A","B"] gives "@A , @B"; an empty list gives just "@".
            return $"@{String.Join($" {separador} @", lista.ToArray())}";
        }

        //Metodo que verificar se a coluna da tabela é Identity
        //EX. @coluna de registro único que inicia em 1 EX. CD_MATERIAL, CD_CLIENTE, CD_FILIAL etc
        private bool EhIdentity(string tabela, string coluna)
        {
            using (var conexao = CnBanco)
            using (var cmd = conexao.CreateCommand())
            {
                // COLUMNPROPERTY with IsIdentity returns 1 for an identity column, and only that
                // value makes the method return true.
                cmd.CommandText = @"
                    SELECT COLUMNPROPERTY(
                        OBJECT_ID(@Tabela),
                        @Coluna,
                        'IsIdentity'
                    )";

                cmd.Parameters.AddWithValue("@Tabela", tabela);
                cmd.Parameters.AddWithValue("@Coluna", coluna);

                return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
            }
        }
    }
}
