using System;
using System.Xml.Serialization;

namespace calviFen.StandAlone {
    /// <summary>
    /// The XmlRoot name must match the root element of saved configuration files. Renaming it stops
    /// existing files from loading.
    /// </summary>
    [XmlRoot("ConfiguracoesGerais")]
	public class ArquivoDeConfiguracao {
        /// <summary>
        /// Local onde as informações serão exportadas.
        /// </summary>
        /// <remarks>Como o retorno que faremos nessa versão será gerar uma SqlQuery com todos os dados (insert), só passaremos a pasta;</remarks>
        public string CaminhoExportacao { get; set; }
		/// <summary>
		/// Serialized under the property name. Renaming any property here breaks reading of already
		/// saved files.
		/// </summary>
		public string CaminhoExportacaoMovimentacao { get; set; }
		/// <summary>
		/// Metodo de atualização (Exportação)
		/// 1 = Todos os dados de exportação (NroMetodoExportacao);
		/// 2 = Apenas verifica os que são do pdv (NroMetodoExportacao);
		/// </summary>
		public int NroMetodoAtualizacao { get; set; }
		public int Hr_Exportacao { get; set; }
        public int ArquivoImpressoras { get; set; }
        public int ArquivoProdutos { get; set; }
        public int ArquivoEstoque { get; set; }
        public int ArquivoEntidades { get; set; }
        public int ArquivoTabelasPreco { get; set; }
        public int ArquivoUsuarios { get; set; }
        public int ArquivoTabelasAuxiliares { get; set; }


        /// <summary>
        /// Local onde os dados vem do Empresarial ou Enterprise para serem processados abaixo.
        /// </summary>        
        public string CaminhoImportacao { get; set; }
		/// <summary>
		/// Metodo de atualização (Importação)
		/// 1 = Apagar os dados e inseri-los (NroMetodoImportacao);
		/// 2 = Manter os dados e apenas atualizar (NroMetodoImportacao);
		/// </summary>
		public int NroMetodoImportacao { get; set; }
		/// <summary>
		/// An int with no documented unit or range here. Only values agreed with whatever reads it
		/// are meaningful.
		/// </summary>
		public int Hr_Importacao { get; set; }
		/// <summary>
		/// 1 = Mivorio Empresarial
		/// 2 = calviFen Enterprise
		/// 3 = ServidorStandAlone
		/// 99 = Outro
		/// </summary>
		public int SoftwareOrigem { get; set; }
		/// <summary>
		/// Ultima Exportacao Realizada
		/// </summary>
		public DateTime DataExportacao { get; set; }
		/// <summary>
		/// Ultima importacao Realizada
		/// </summary>
		public DateTime DataImportacao { get; set; }
		/// <summary>
		/// Define se a configuração FTP Utilizada é própria do Gerenciador ou de um FTP Terceiro
		/// </summary>
		public Boolean UtilizaFTPTerceiros { get; set; }

		#region FTP

		/// <summary>
		/// IP ou DNS do FTP.
		/// </summary>
		public string EnderecoFTP { get; set; }

		/// <summary>
		/// Porta sem código.
		/// </summary>
		public int Porta { get; set; }

		/// <summary>
		/// Usuario de login no FTP.
		/// </summary>
		public string Usuario { get; set; }

		/// <summary>
		/// Senha fornecida pelo FTP
		/// </summary>
		public string Senha { get; set; }
        #endregion

        #region TiposDeExportacaoImportacao
        /// <summary>
        /// 2- Integração Online
        /// 3- Integração Offline (FTP)
        /// 4- C:\import.json
        /// </summary>
        public int TipoExportacao { get; set; }
        public int TipoImportacao { get; set; }
        #endregion
        


        /// <summary>
        /// The deserializer runs this constructor before applying values from the file. Any string
        /// property missing from the XML therefore stays empty instead of null.
        /// </summary>
        public ArquivoDeConfiguracao() {
            this.Inicializar();
        }

        private void Inicializar() {
            // Every public string property is reset here, so a new one is covered automatically.
            // Int, bool and DateTime properties keep their defaults: 0, false and
            // DateTime.MinValue.
            foreach (var propriedade in typeof(ArquivoDeConfiguracao).GetProperties()) {
                if (propriedade.PropertyType == typeof(String)) {
                    propriedade.SetValue(this, String.Empty, null);
                }
            }
        }
    }


}
