/*
 * Checks that XMLConfiguracoes falls back to defaults with an empty import path when the settings
 * file is missing, and that values saved with GravarConfiguracoes are read back by a new instance.
 */
using System;
using System.IO;
using calviFen.StandAlone.Resources.Class;
using Xunit;

namespace calviFen.StandAlone.Tests
{
    public class XMLConfiguracoesTests
    {
        [Fact]
        public void GravaECarregaAsConfiguracoesOuUsaOPadraoSemArquivo()
        {
            // Deleting the file first makes the default case independent of earlier runs; it is
            // deleted again at the end.
            File.Delete(Globais.DsCaminhoArquivoConfiguracao);
            var padrao = new XMLConfiguracoes();
            Assert.Equal(string.Empty, padrao.Configuracoes.CaminhoImportacao);

            padrao.Configuracoes.CaminhoImportacao = "/tmp/importacao";
            padrao.Configuracoes.NroMetodoImportacao = 2;
            padrao.Configuracoes.DataImportacao = new DateTime(2026, 12, 10, 8, 30, 0);
            // True means the file was written, and a new instance then loads it.
            Assert.True(padrao.GravarConfiguracoes());

            var lidas = new XMLConfiguracoes().Configuracoes;
            Assert.Equal("/tmp/importacao", lidas.CaminhoImportacao);
            Assert.Equal(2, lidas.NroMetodoImportacao);
            Assert.Equal(new DateTime(2026, 12, 10, 8, 30, 0), lidas.DataImportacao);
            File.Delete(Globais.DsCaminhoArquivoConfiguracao);
        }
    }
}
