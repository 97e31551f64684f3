/*
 * Keeps the program's settings in an ArquivoDeConfiguracao and moves them to and from the XML file
 * at Globais.DsCaminhoArquivoConfiguracao. The constructor sets defaults first and then loads, so
 * a load that throws leaves the defaults in place. GravarConfiguracoes writes the current object
 * back. Load and save errors go to GravarLog instead of propagating.
 */
using System;
using calviFen.Utils;
using calviFen.StandAlone.Resources.Class.Abstract;
using System.Reflection;

namespace calviFen.StandAlone.Resources.Class
{
    public class XMLConfiguracoes : BancoDeDados
    {
        /// <summary>
        /// CarregarConfiguracoes replaces this object as a whole, so references taken before a load
        /// keep the old object.
        /// </summary>
        public ArquivoDeConfiguracao Configuracoes
        {
            get;set;
        }

        public XMLConfiguracoes()
        {
            Configuracoes = new ArquivoDeConfiguracao();
            CarregarConfiguracoes();
        }

        /// <summary>
        /// Carrega as configurações do arquivo xml.
        /// Caso ele não exista, usa as configurações padrão.
        /// </summary>
        #region CarregarConfiguracoes
        public void CarregarConfiguracoes()
        {
            try
            {
                if (System.IO.File.Exists(Globais.DsCaminhoArquivoConfiguracao))
                {
                    using (var leitorXML = new System.IO.StreamReader(Globais.DsCaminhoArquivoConfiguracao))
                    {
                        string sXmlStringDesserializar = leitorXML.ReadToEnd();
                        Configuracoes =
                            XmlUtils.Deserializar<ArquivoDeConfiguracao>(sXmlStringDesserializar);
                    }
                }
                else
                {
                    // Without a file the defaults are used. Their string properties are empty
                    // rather than null, because the ArquivoDeConfiguracao constructor sets them.
                    Configuracoes = new ArquivoDeConfiguracao();
                }
            }
            catch (Exception ex)
            {
                this.GravarLog(ex.Message, ex.ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
        }
        #endregion

        /// <summary>
        /// Grava um arquivo com o caminho e as configurações.
        /// </summary>
        #region GravarConfiguracoes
        public bool GravarConfiguracoes()
        {
            bool gravou = false;
            try
            {
                if (System.IO.File.Exists(Globais.DsCaminhoArquivoConfiguracao))
                {
                    // The old file is removed before writing. If writing then fails, the previous
                    // settings are not kept and false is returned.
                    System.IO.File.Delete(Globais.DsCaminhoArquivoConfiguracao);
                }

                using (var gravadorXML = new System.IO.StreamWriter(Globais.DsCaminhoArquivoConfiguracao, false)) 
                {
                    gravadorXML.WriteLine(XmlUtils.Serializar(Configuracoes, true));
                    gravadorXML.Flush();
                }

                gravou = true;
            }
            catch (Exception ex)
            {
                this.GravarLog(ex.Message, ex.ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            return gravou;
        }
        #endregion

        /// <summary>
        /// Usado ao formatar datas que são inseridas no banco de dados, sempre 
        /// deve ter 2 caracteres.
        /// <example>Ent&atilde;o coloca o caracter 0 na esquerda.</example>
        /// </summary>
        #region PrencherComZeroAEsquerdaSeNumeroMenorQueDez(int value)
        protected string PrencherComZeroAEsquerdaSeNumeroMenorQueDez(object value)
        {
            // Example: 7 gives "07" and 12 stays "12". Any single-character text, such as "a",
            // also gets the zero, and a null value throws on ToString.
            if (value.ToString().Length == 1)
            {
                return "0" + value.ToString();
            }

            return value.ToString();
        }
        #endregion
    }
}
