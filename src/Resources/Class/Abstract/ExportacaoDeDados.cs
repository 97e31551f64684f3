namespace calviFen.StandAlone.Resources.Class.Abstract
{
    /// <summary>
    /// Classe classe da qual todas as outras exportadoras devem herdar para exportar os dados.
    /// Esta classe encapsula os métodos fortemente usados na geração dos .json
    /// </summary>
    /// <inheritdoc />
    public abstract class ExportacaoDeDados : GeradorDeArquivos
    {
        /// <summary>
        /// Método que deve ser sobrescrito por todos os exportadores.
        /// </summary>
        #region ExportarDados
        public abstract void ExportarDados();

        /// <summary>
        /// Construtor, chama o método CarregarConfiguracoes;
        /// </summary>
        #region CarregarConfiguracoes
        protected ExportacaoDeDados()
        {
            // Runs before any derived constructor body. By then the BancoDeDados constructor has
            // already built the connection string.
            CarregarConfiguracoes();
        }
        #endregion
        #endregion
    }
}
