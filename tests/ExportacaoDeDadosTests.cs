/*
 * Checks that an export from an ExportacaoDeDados subclass can be restored by the import. The
 * price table is dumped as JSON into a temporary folder, row 1 is changed in the database, and
 * importing the dump brings back its original values.
 */
using System.IO;
using calviFen.StandAlone.Resources.Class.Abstract;
using Xunit;

namespace calviFen.StandAlone.Tests
{
    public class ExportacaoDeDadosTests
    {
        //A parte do chamador: exporta a tabela de precos para a pasta de importacao
        private class Exportador : ExportacaoDeDados
        {
            public override void ExportarDados()
            {
                // The file name uses the prefix TabelaPrecos with suffix _1, the same prefix the
                // Importador below is given.
                GeraArquivo(Path.Combine(Configuracoes.CaminhoImportacao, "TabelaPrecos_1.JSON"),
                    GerarJSONEstruraTabela("SELECT * FROM dbo.TBL_TABELA_PRECOS", "TBL_TABELA_PRECOS"));
            }
        }

        [Fact]
        public void ExportaODumpQueAImportacaoRestaura()
        {
            var pasta = ImportadorJsonTests.Pasta();
            var exportador = new Exportador();
            exportador.Configuracoes.CaminhoImportacao = pasta;
            exportador.ExportarDados();

            var dump = File.ReadAllText(Path.Combine(pasta, "TabelaPrecos_1.JSON"));
            Assert.Contains(@"""DS_TABELA_PRECO"":""Varejo""", dump);
            // Null columns are written as JSON null and are not left out.
            Assert.Contains(@"""DT_VALIDADE"":null", dump);

            var importador = new ImportadorJsonTests.Importador("TBL_TABELA_PRECOS", "TabelaPrecos", pasta);
            // Changes row 1 first, so the restored values prove the import updated it from the
            // dump.
            importador.Linhas("UPDATE TBL_TABELA_PRECOS SET DS_TABELA_PRECO = 'Alterada', DT_VALIDADE = NULL WHERE CD_TABELA_PRECO = 1");
            importador.ImportarESalvar();
            Assert.Equal(new[] { new object[] { "Varejo", new System.DateTime(2026, 12, 31) } },
                importador.Linhas("SELECT DS_TABELA_PRECO, DT_VALIDADE FROM TBL_TABELA_PRECOS WHERE CD_TABELA_PRECO = 1"));
        }
    }
}
