// Stand-in do banco SQL Server do ERP: executa em SQLite (um banco em memoria por processo) os comandos
// T-SQL que o calviFen.StandAlone envia, traduzindo o que o SQLite nao tem (dbo., TOP, +, catalogos,
// IDENTITY_INSERT, DROP CONSTRAINT) e fazendo a procedure DBO.SerializeJSON do banco do ERP.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;

namespace calviFen.Stubs.SqlServer
{
    public class Resultado
    {
        public List<string> Colunas = new List<string>();
        public List<Type> Tipos = new List<Type>();
        public List<object[]> Linhas = new List<object[]>();
    }

    public class BancoSqlite
    {
        private const RegexOptions Opcoes = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private const string ChaveEstrangeira = @"CONSTRAINT\s+({0})\s+FOREIGN\s+KEY\s*\([^)]*\)\s*REFERENCES\s+[^\s(]+\s*\([^)]*\)";
        /// <summary>
        /// The catalog views list only primary keys, each named PK_ plus the table name, and
        /// SYS_FOREIGN_KEYS holds just a table name and a constraint name, whereas SQL Server lists
        /// every constraint under its real name and identifies objects by integer ids.
        /// </summary>
        private const string Catalogo = @"
            CREATE TEMP VIEW INFORMATION_SCHEMA_TABLE_CONSTRAINTS AS
                SELECT 'PK_' || name AS CONSTRAINT_NAME, 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME, 'PRIMARY KEY' AS CONSTRAINT_TYPE
                FROM main.sqlite_master WHERE type = 'table';
            CREATE TEMP VIEW INFORMATION_SCHEMA_KEY_COLUMN_USAGE AS
                SELECT 'PK_' || m.name AS CONSTRAINT_NAME, 'dbo' AS TABLE_SCHEMA, m.name AS TABLE_NAME, c.name AS COLUMN_NAME, c.pk AS ORDINAL_POSITION
                FROM main.sqlite_master AS m JOIN pragma_table_info(m.name) AS c WHERE m.type = 'table' AND c.pk > 0;
            CREATE TEMP TABLE SYS_FOREIGN_KEYS (parent_object_id TEXT, name TEXT);
            PRAGMA foreign_keys = ON;";

        private readonly SqliteConnection conexao = new SqliteConnection("Data Source=:memory:");

        public BancoSqlite(string script)
        {
            conexao.Open();
            // OBJECT_ID here returns the text after the last dot, and OBJECT_NAME returns its
            // argument unchanged, where SQL Server returns and takes integer object ids.
            conexao.CreateFunction("OBJECT_ID", (string nome) => nome?.Substring(nome.LastIndexOf('.') + 1));
            conexao.CreateFunction("OBJECT_NAME", (string id) => id);
            // The property argument is ignored: the answer is 1 only when the column's declared
            // type contains IDENTITY, while SQL Server answers whichever property is named.
            conexao.CreateFunction("COLUMNPROPERTY", (string tabela, string coluna, string propriedade) => EhIdentity(tabela, coluna) ? 1 : 0);
            using (var cmd = conexao.CreateCommand())
            {
                cmd.CommandText = Catalogo;
                cmd.ExecuteNonQuery();
            }
            Executar(script, new Dictionary<string, object>(), new HashSet<string>());
        }

        //Metodo que executa um lote T-SQL e devolve os resultados lidos por inteiro
        public List<Resultado> Executar(string sql, Dictionary<string, object> parametros, HashSet<string> identityInsert)
        {
            lock (conexao)
            {
                var resultados = new List<Resultado>();
                sql = Traduzir(sql);

                var comando = Regex.Match(sql, @"^\s*SET\s+IDENTITY_INSERT\s+(\w+)\s+(ON|OFF)\s*;?\s*$", Opcoes);
                if (comando.Success)
                {
                    // Several tables may have IDENTITY_INSERT ON at once here, and unknown table
                    // names are accepted, while SQL Server allows only one table per session and
                    // rejects names it cannot find.
                    if (comando.Groups[2].Value.ToUpper() == "ON")
                        identityInsert.Add(comando.Groups[1].Value.ToUpper());
                    else
                        identityInsert.Remove(comando.Groups[1].Value.ToUpper());
                    return resultados;
                }

                comando = Regex.Match(sql, @"^\s*ALTER\s+TABLE\s+(\w+)\s+DROP\s+CONSTRAINT\s+(\w+)\s*;?\s*$", Opcoes);
                if (comando.Success)
                {
                    RemoverChaveEstrangeira(comando.Groups[1].Value, comando.Groups[2].Value);
                    return resultados;
                }

                comando = Regex.Match(sql, @"^\s*INSERT\s+INTO\s+(\w+)\s*\(([^)]*)\)", Opcoes);
                if (comando.Success && !identityInsert.Contains(comando.Groups[1].Value.ToUpper())
                    && comando.Groups[2].Value.Split(',').Any(c => EhIdentity(comando.Groups[1].Value, c.Trim())))
                    throw new InvalidOperationException($"Cannot insert explicit value for identity column in table '{comando.Groups[1].Value}' when IDENTITY_INSERT is set to OFF.");

                if (sql.Contains("SYS_FOREIGN_KEYS", StringComparison.OrdinalIgnoreCase))
                    AtualizarChavesEstrangeiras();

                using (var cmd = conexao.CreateCommand())
                {
                    cmd.CommandText = sql;
                    foreach (var parametro in parametros)
                        cmd.Parameters.AddWithValue(parametro.Key, parametro.Value);

                    using (var leitor = cmd.ExecuteReader())
                    {
                        do
                        {
                            if (leitor.FieldCount == 0)
                                continue;

                            var resultado = new Resultado();
                            for (int i = 0; i < leitor.FieldCount; i++)
                            {
                                resultado.Colunas.Add(leitor.GetName(i));
                                resultado.Tipos.Add(TipoDaColuna(leitor.GetDataTypeName(i)));
                            }

                            while (leitor.Read())
                                resultado.Linhas.Add(resultado.Tipos.Select((tipo, i) => Converter(leitor.GetValue(i), tipo)).ToArray());
                            resultados.Add(resultado);
                        }
                        while (leitor.NextResult());
                    }
                }
                return resultados;
            }
        }

        //Metodo que faz a procedure DBO.SerializeJSON: devolve em XML as linhas da consulta, ou null sem linhas
        public string SerializeJSON(string consulta, string nomeTabela, HashSet<string> identityInsert)
        {
            var resultado = Executar(consulta, new Dictionary<string, object>(), identityInsert).FirstOrDefault();
            if (resultado == null || resultado.Linhas.Count == 0)
                return null;

            XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
            return new XElement(string.IsNullOrEmpty(nomeTabela) ? "root" : nomeTabela,
                new XAttribute(XNamespace.Xmlns + "xsi", xsi),
                resultado.Linhas.Select(linha => new XElement("row", resultado.Colunas.Select((coluna, i) =>
                    linha[i] == DBNull.Value ? new XElement(coluna, new XAttribute(xsi + "nil", "true"))
                    : new XElement(coluna, linha[i] is bool b ? (b ? 1 : 0) : linha[i])))))
                .ToString(SaveOptions.DisableFormatting);
        }

        //Metodo que traduz o T-SQL para o SQLite
        private static string Traduzir(string sql)
        {
            sql = Regex.Replace(sql, @"\bdbo\.", "", Opcoes);
            sql = Regex.Replace(sql, @"\b(INFORMATION_SCHEMA|SYS)\.", "$1_", Opcoes);
            sql = Regex.Replace(sql, @"^\s*SELECT\s+TOP\s+(\d+)\s+(.*)$", "SELECT $2 LIMIT $1", Opcoes);
            sql = Regex.Replace(sql, @"'\s*\+", "' ||");
            return Regex.Replace(sql, @"\+\s*'", "|| '");
        }

        //Metodo que verifica se a coluna foi declarada IDENTITY
        private bool EhIdentity(string tabela, string coluna)
        {
            using (var cmd = conexao.CreateCommand())
            {
                cmd.CommandText = "SELECT type FROM pragma_table_info(@tabela) WHERE name = @coluna COLLATE NOCASE";
                cmd.Parameters.AddWithValue("@tabela", tabela ?? "");
                cmd.Parameters.AddWithValue("@coluna", coluna ?? "");
                return (cmd.ExecuteScalar() as string ?? "").ToUpper().Contains("IDENTITY");
            }
        }

        //Metodo que preenche SYS_FOREIGN_KEYS com as restricoes nomeadas dos CREATE TABLE
        private void AtualizarChavesEstrangeiras()
        {
            using (var cmd = conexao.CreateCommand())
            {
                cmd.CommandText = "SELECT name, sql FROM main.sqlite_master WHERE type = 'table'";
                var valores = new List<string>();
                using (var leitor = cmd.ExecuteReader())
                    while (leitor.Read())
                        foreach (Match chave in Regex.Matches(leitor.GetString(1), string.Format(ChaveEstrangeira, @"\w+"), Opcoes))
                            valores.Add($"('{leitor.GetString(0)}', '{chave.Groups[1].Value}')");

                cmd.CommandText = "DELETE FROM SYS_FOREIGN_KEYS;" + (valores.Count > 0 ? $"INSERT INTO SYS_FOREIGN_KEYS VALUES {string.Join(", ", valores)};" : "");
                cmd.ExecuteNonQuery();
            }
        }

        //Metodo que remove a chave estrangeira recriando a tabela sem ela, como manda a documentacao do SQLite
        private void RemoverChaveEstrangeira(string tabela, string nome)
        {
            using (var cmd = conexao.CreateCommand())
            {
                cmd.CommandText = "SELECT sql FROM main.sqlite_master WHERE type = 'table' AND name = @tabela COLLATE NOCASE";
                cmd.Parameters.AddWithValue("@tabela", tabela);
                var criacao = cmd.ExecuteScalar() as string
                    ?? throw new InvalidOperationException($"Cannot find the object \"{tabela}\".");
                var semChave = Regex.Replace(criacao, @",\s*" + string.Format(ChaveEstrangeira, Regex.Escape(nome)), "", Opcoes);
                // Only named FOREIGN KEY constraints can be dropped, and any other constraint name
                // fails here, while SQL Server also drops primary key, unique, check and default
                // constraints.
                if (semChave == criacao)
                    throw new InvalidOperationException($"'{nome}' is not a constraint.");

                cmd.CommandText = "PRAGMA foreign_keys = OFF; BEGIN;"
                    + Regex.Replace(semChave, @"^CREATE\s+TABLE\s+[^\s(]+", $"CREATE TABLE {tabela}_NOVA", Opcoes)
                    + $"; INSERT INTO {tabela}_NOVA SELECT * FROM {tabela}; DROP TABLE {tabela};"
                    + $" ALTER TABLE {tabela}_NOVA RENAME TO {tabela}; COMMIT; PRAGMA foreign_keys = ON;";
                cmd.ExecuteNonQuery();
            }
        }

        //Metodo que obtem o tipo .NET do tipo declarado da coluna
        private static Type TipoDaColuna(string declarado)
        {
            declarado = declarado.ToUpper();
            if (declarado.Contains("BIGINT")) return typeof(long);
            if (declarado.Contains("SMALLINT")) return typeof(short);
            if (declarado.Contains("TINYINT")) return typeof(byte);
            if (declarado.Contains("BIT")) return typeof(bool);
            if (declarado.Contains("INT")) return typeof(int);
            // DECIMAL, NUMERIC and MONEY columns come back as double, while SQL Server returns
            // them as decimal.
            if (new[] { "DEC", "NUM", "MONEY", "REAL", "FLOA", "DOUB" }.Any(declarado.Contains)) return typeof(double);
            if (declarado.Contains("DATE") || declarado.Contains("TIME")) return typeof(DateTime);
            return typeof(string);
        }

        //Metodo que converte o valor do SQLite para o tipo da coluna
        private static object Converter(object valor, Type tipo)
        {
            if (valor == DBNull.Value)
                return valor;
            if (tipo == typeof(bool))
                return Convert.ToInt64(valor) != 0;
            if (tipo == typeof(DateTime))
                return valor is string texto ? DateTime.Parse(texto, CultureInfo.CurrentCulture) : Convert.ToDateTime(valor);
            return Convert.ChangeType(valor, tipo, CultureInfo.InvariantCulture);
        }
    }
}
