using System;
using System.IO;
using calviFen.StandAlone;
using calviFen.StandAlone.Resources.Class;
using calviFen.Stubs.SqlServer;
using Questor.Empresarial.Bibliotecas.Criptografias;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace calviFen.StandAlone.Tests
{
    public class BancoDeDadosTests
    {
        private static readonly ServidorTds Servidor = new ServidorTds(0, "senha", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "erp.sql")));

        //Grava o conexao_gerenciador.xml apontando para o SQL Server stand-in
        internal static void GravarConexao(string senha = "senha")
        {
            File.WriteAllText(Globais.DsCaminhoArquivoConfiguracaoEmpresarial,
                $"<conexao><ip>127.0.0.1,{Servidor.Porta}</ip><bd>ERP</bd><user>sa</user><password>{new CriptografiaServico().clsCrypto(senha, true)}</password></conexao>");
        }

        [Fact]
        public void ConectaComASenhaDoArquivoERecusaASenhaErrada()
        {
            GravarConexao();
            var banco = new XMLConfiguracoes();
            Assert.True(banco.IsOpen);
            Assert.Equal(new[] { "Varejo" }, banco.GetData("SELECT DS_TABELA_PRECO FROM dbo.TBL_TABELA_PRECOS WHERE CD_TABELA_PRECO = @CD",
                cmd => cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CD", 1)), r => (string)r["DS_TABELA_PRECO"]));

            GravarConexao("errada");
            Assert.Null(new XMLConfiguracoes().CnBanco);
            GravarConexao();
        }
    }
}
