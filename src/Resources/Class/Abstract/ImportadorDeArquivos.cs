namespace calviFen.StandAlone.Resources.Class.Abstract
{
    /// <summary>
    /// Base for importers. Only derived classes may set the progress properties, while callers can
    /// only read them.
    /// </summary>
    public abstract class ImportadorDeArquivos : XMLConfiguracoes
    {
        /// <summary>
        /// Atributo que informa o schema Atual para Alteração, Inserção etc...
        /// </summary>
        public string TabelaDeImportacao
        {
            // Derived importers update this as they move between tables.
            get;
            protected set;
        }
        
        /// <summary>
        /// ATributo para Tratar exceções e mostrar apenas. 
        /// (Não necessário)
        /// </summary>
        public int RegistroAtual
        {
            get;
            protected set;
        }

        /// <summary>
        /// Campo para Informar o Número total de Registros a ser importado no Layout
        /// </summary>
        public int TotalDeRegistros
        {
            // Set by the derived importer before processing, so RegistroAtual can be reported
            // against it.
            get; protected set;
        }

        /// <summary>
        /// Inicializa qualquer atributo base, conexão, leitura de Configuração e Carregamento
        /// de Atributos necessários para o bom funcionamento e desempenho do aplicativo fazendo a mesclagem 
        /// dos dados praticamente sem custo de desempenho.
        /// </summary>
        protected ImportadorDeArquivos()
        {
            
        }
    }
}
