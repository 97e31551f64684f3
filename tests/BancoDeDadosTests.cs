/*
 * Tests the database connection against a local TDS server built once from the erp.sql script.
 * GravarConexao writes the connection file with the server's port and the password encrypted by
 * clsCrypto, and XMLConfiguracoes reads that file to connect. ConexoesNaoFechadas counts SqlClient
 * open and close events raised while an action runs, so other tests can check that connections are
 * released. Tests run one at a time because they share the one server and the one connection file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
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
        /// <summary>
        /// Static, so the server and its database are created on first use of this class and shared
        /// by every test that calls GravarConexao.
        /// </summary>
        private static readonly ServidorTds Servidor = new ServidorTds(0, "senha", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "erp.sql")));

        //Conexoes que a acao abriu e nao fechou, contadas pelos eventos de diagnostico do SqlClient
        internal static int ConexoesNaoFechadas(Action acao)
        {
            // Net count: each open event adds one and each close subtracts one, so two opens and
            // one close leave 1, and 0 means every connection opened during the action was closed.
            var abertas = 0;
            var assinaturas = new List<IDisposable>();
            // Only the SqlClient listener is subscribed to, and its subscriptions are kept so they
            // can be disposed once the action ends.
            using (DiagnosticListener.AllListeners.Subscribe(new Observador<DiagnosticListener>(ouvinte =>
            {
                if (ouvinte.Name == "SqlClientDiagnosticListener")
                    assinaturas.Add(ouvinte.Subscribe(new Observador<KeyValuePair<string, object>>(evento =>
                    {
                        // Interlocked because the events may arrive on other threads.
                        if (evento.Key.EndsWith("WriteConnectionOpenAfter"))
                            Interlocked.Increment(ref abertas);
                        if (evento.Key.EndsWith("WriteConnectionCloseAfter"))
                            Interlocked.Decrement(ref abertas);
                    })));
            })))
                acao();
            // Stops listening before the count is read.
            assinaturas.ForEach(a => a.Dispose());
            return abertas;
        }

        /// <summary>
        /// Minimal observer that forwards each value to the delegate and ignores completion and
        /// errors.
        /// </summary>
        private class Observador<T> : IObserver<T>
        {
            private readonly Action<T> acao;
            public Observador(Action<T> acao) { this.acao = acao; }
            public void OnNext(T valor) => acao(valor);
            public void OnCompleted() { }
            public void OnError(Exception erro) { }
        }

        //Grava o conexao_gerenciador.xml apontando para o SQL Server stand-in
        internal static void GravarConexao(string senha = "senha")
        {
            // Overwrites the shared file, so every later connection uses the password given here.
            File.WriteAllText(Globais.DsCaminhoArquivoConfiguracaoEmpresarial,
                $"<conexao><ip>127.0.0.1,{Servidor.Porta}</ip><bd>ERP</bd><user>sa</user><password>{new CriptografiaServico().clsCrypto(senha, true)}</password></conexao>");
        }

        [Fact]
        public void ConectaComASenhaDoArquivoERecusaASenhaErrada()
        {
            GravarConexao();
            var banco = new XMLConfiguracoes();
            Assert.True(banco.IsOpen);
            // Parameterized query through GetData with a row mapper, expecting price table 1 in
            // erp.sql to be Varejo.
            Assert.Equal(new[] { "Varejo" }, banco.GetData("SELECT DS_TABELA_PRECO FROM dbo.TBL_TABELA_PRECOS WHERE CD_TABELA_PRECO = @CD",
                cmd => cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CD", 1)), r => (string)r["DS_TABELA_PRECO"]));

            // With the wrong password CnBanco stays null and the login error only reaches Trace,
            // so a temporary listener captures it.
            var rastro = new StringWriter();
            Trace.Listeners.Add(new TextWriterTraceListener(rastro));
            GravarConexao("errada");
            Assert.Null(new XMLConfiguracoes().CnBanco);
            Trace.Listeners.RemoveAt(Trace.Listeners.Count - 1);
            Assert.Contains("Login failed for user 'sa'", rastro.ToString());
            // Restores the right password so later tests can connect.
            GravarConexao();
        }
    }
}
