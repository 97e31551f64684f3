/*
 * Holds read-only paths built from the application's base directory: two XML settings files and
 * the log folder. XMLConfiguracoes reads and writes the file named by
 * DsCaminhoArquivoConfiguracao.
 */
using System;

namespace calviFen.StandAlone
{
    public static class Globais
    {
        /// <summary>
        /// .\PDV\conexao_gerenciador.xml
        /// </summary>
        public static readonly String DsCaminhoArquivoConfiguracaoEmpresarial = AppDomain.CurrentDomain.BaseDirectory + "\\conexao_gerenciador.xml";

        /// <summary>
        /// .\PDV\config.xml
        /// </summary>
        public static readonly String DsCaminhoArquivoConfiguracao = AppDomain.CurrentDomain.BaseDirectory + "\\configuracoes_serverstandalone.xml";

        #region DsPathLog
        public static readonly String DsPathLog = AppDomain.CurrentDomain.BaseDirectory;
        #endregion
    }
}
