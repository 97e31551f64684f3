/*
 * Tests ImportadorJson through a small subclass that maps one table to a file prefix and reads
 * rows back with GetData. Each run gets a fresh temporary folder after the connection file is
 * written, receives a JSON dump shaped as table, then row holding one object or an array, with
 * string or null values, and is imported. The helper then checks that no connection is left open
 * and that the imported file was removed. Cases cover update and insert by key, decimal keys,
 * files kept when a row fails, deletions with item renumbering, encrypted passwords and logging of
 * an empty path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using calviFen.StandAlone.Resources.Class.Abstract;
using Questor.Empresarial.Bibliotecas.Criptografias;
using Xunit;

namespace calviFen.StandAlone.Tests
{
    public class ImportadorJsonTests
    {
        //A parte do chamador: a tabela e o prefixo dos arquivos
        internal class Importador : ImportadorJson
        {
            /// <summary>
            /// A single entry from table name to file prefix, e.g. TBL_USUARIOS to Dump for the
            /// file Dump_1.JSON.
            /// </summary>
            private readonly Dictionary<string, string> importacao;

            public Importador(string tabela, string prefixo, string caminho)
            {
                importacao = new Dictionary<string, string> { [tabela] = prefixo };
                Configuracoes.CaminhoImportacao = caminho;
            }

            public override Dictionary<string, string> Importacao => importacao;

            public List<object[]> Linhas(string consulta)
            {
                // Each row becomes an object array of its raw column values in column order, with
                // no parameters; UPDATE statements also pass through here and yield an empty list.
                return GetData(consulta, null, r => Enumerable.Range(0, r.FieldCount).Select(r.GetValue).ToArray()).ToList();
            }
        }

        internal static string Pasta()
        {
            BancoDeDadosTests.GravarConexao();
            // A new GUID-named folder per call keeps the tests from seeing each other's files.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        private static Importador Importar(string tabela, string json)
        {
            var pasta = Pasta();
            File.WriteAllText(Path.Combine(pasta, "Dump_1.JSON"), json);
            var importador = new Importador(tabela, "Dump", pasta);
            // 0 means each connection the import opened was also closed.
            Assert.Equal(0, BancoDeDadosTests.ConexoesNaoFechadas(importador.ImportarESalvar));
            // A file that was fully imported is deleted from the folder.
            Assert.Empty(Directory.GetFiles(pasta));
            return importador;
        }

        [Fact]
        public void ImportaAtualizandoAChaveExistenteEInserindoANovaMesmoSemOPai()
        {
            // Row 1 updates the existing key (1,1) and row 2 inserts key (2,1); the strings are
            // converted to the column types, so "1" becomes true, "12.5" becomes 12.5, and null
            // becomes DBNull.
            var importador = Importar("TBL_TABELA_PRECOS_ITENS", @"{""TBL_TABELA_PRECOS_ITENS"":{""row"":[
                {""CD_TABELA_PRECO"":""1"",""CD_ITEM"":""1"",""CD_PRODUTO"":""11"",""VL_PRECO"":""12.5"",""FL_ATIVO"":""1"",""DT_ALTERACAO"":""2026-12-10T08:30:00"",""DS_OBSERVACAO"":""novo""},
                {""CD_TABELA_PRECO"":""2"",""CD_ITEM"":""1"",""CD_PRODUTO"":""20"",""VL_PRECO"":""7.25"",""FL_ATIVO"":""0"",""DT_ALTERACAO"":""2026-12-11T00:00:00"",""DS_OBSERVACAO"":null}]}}");

            var linhas = importador.Linhas("SELECT * FROM TBL_TABELA_PRECOS_ITENS WHERE CD_TABELA_PRECO IN (1, 2) ORDER BY CD_TABELA_PRECO");
            Assert.Equal(new object[] { 1, 1, 11, 12.5, true, new DateTime(2026, 12, 10, 8, 30, 0), "novo" }, linhas[0]);
            Assert.Equal(new object[] { 2, 1, 20, 7.25, false, new DateTime(2026, 12, 11), DBNull.Value }, linhas[1]);
        }

        [Fact]
        public void AtualizaORegistroDeChaveDecimal()
        {
            // The key is the decimal VL_FAIXA 100.5, and afterwards the table must hold exactly
            // that row with the new discount.
            var importador = Importar("TBL_PDV_FAIXAS_DESCONTO", @"{""TBL_PDV_FAIXAS_DESCONTO"":{""row"":{""VL_FAIXA"":""100.5"",""PC_DESCONTO"":""7.5""}}}");

            Assert.Equal(new[] { new object[] { 100.5, 7.5 } }, importador.Linhas("SELECT VL_FAIXA, PC_DESCONTO FROM TBL_PDV_FAIXAS_DESCONTO"));
        }

        [Fact]
        public void MantemOArquivoDoRegistroQueNaoFoiGravado()
        {
            var pasta = Pasta();
            // CD_PRODUTO "x" and CD_USUARIO "x" are not numbers, so no row is written and all
            // three files stay in the folder.
            File.WriteAllText(Path.Combine(pasta, "Dump_1.JSON"), @"{""TBL_TABELA_PRECOS_ITENS"":{""row"":{""CD_TABELA_PRECO"":""1"",""CD_ITEM"":""1"",""CD_PRODUTO"":""x""}}}");
            File.WriteAllText(Path.Combine(pasta, "Dump_2.JSON"), @"{""TBL_TABELA_PRECOS_ITENS"":{""row"":{""CD_TABELA_PRECO"":""9"",""CD_ITEM"":""1"",""CD_PRODUTO"":""x""}}}");
            File.WriteAllText(Path.Combine(pasta, "Usuarios_1.JSON"), @"{""TBL_USUARIOS"":{""row"":{""CD_USUARIO"":""x"",""DS_LOGIN"":""caixa"",""DS_SENHA"":""nova""}}}");
            new Importador("TBL_TABELA_PRECOS_ITENS", "Dump", pasta).ImportarESalvar();
            new Importador("TBL_USUARIOS", "Usuarios", pasta).ImportarESalvar();

            Assert.Equal(3, Directory.GetFiles(pasta).Length);
        }

        [Fact]
        public void ExcluiORegistroERenumeraOsItensDaTabelaDePreco()
        {
            // DS_CHAVE_EXCLUIDA is a WHERE condition on the table in DS_TABELA. After item 2 of
            // price table 3 is deleted, the items left must be 1 and 2, with product 33 now in
            // item 2, so the later item moved down.
            var importador = Importar("TBL_PDV_STANDALONE_REGISTROS_EXCLUIDOS", @"{""TBL_PDV_STANDALONE_REGISTROS_EXCLUIDOS"":{""row"":
                {""CD_REGISTRO"":""1"",""DS_TABELA"":""TBL_TABELA_PRECOS_ITENS"",""DS_CHAVE_EXCLUIDA"":""CD_TABELA_PRECO = 3 AND CD_ITEM = 2""}}}");

            var itens = importador.Linhas("SELECT CD_ITEM, CD_PRODUTO FROM TBL_TABELA_PRECOS_ITENS WHERE CD_TABELA_PRECO = 3 ORDER BY CD_ITEM");
            Assert.Equal(new[] { new object[] { 1, 31 }, new object[] { 2, 33 } }, itens);
        }

        [Fact]
        public void ImportaUsuariosComASenhaCifradaEOCodigoIdentityDoArquivo()
        {
            // The codes 1 and 7 from the file are kept, and the passwords are stored encrypted, so
            // clsCrypto with false gives the plain text back.
            var importador = Importar("TBL_USUARIOS", @"{""TBL_USUARIOS"":{""row"":[
                {""CD_USUARIO"":""1"",""DS_LOGIN"":""caixa"",""DS_SENHA"":""nova""},
                {""CD_USUARIO"":""7"",""DS_LOGIN"":""gerente"",""DS_SENHA"":""segredo""}]}}");

            var usuarios = importador.Linhas("SELECT CD_USUARIO, DS_SENHA FROM TBL_USUARIOS ORDER BY CD_USUARIO");
            var criptografia = new CriptografiaServico();
            Assert.Equal(new[] { 1, 7 }, usuarios.Select(u => (int)u[0]));
            Assert.Equal(new[] { "nova", "segredo" }, usuarios.Select(u => criptografia.clsCrypto((string)u[1], false)));
        }

        [Fact]
        public void GravaNoLogOCaminhoDeImportacaoVazio()
        {
            // Called only to write the connection file; the folder is not used.
            Pasta();
            // An empty path does not throw but writes one row to TBL_PDV_LOG_STANDALONE with the
            // message, the function name and today's date.
            var importador = new Importador("TBL_USUARIOS", "Dump", "");
            importador.ImportarESalvar();

            var log = importador.Linhas("SELECT DS_ERRO, DS_FUNCAO, DT_CADASTRO FROM TBL_PDV_LOG_STANDALONE WHERE DS_FUNCAO = 'ImportarESalvar'").Single();
            Assert.Contains("O Caminho da Importação é nulo ou vazio.", (string)log[0]);
            Assert.Equal(DateTime.Today, ((DateTime)log[2]).Date);
        }
    }
}
