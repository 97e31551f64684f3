/*
 * Turns database content into JSON and writes it to disk. GerarJSONEstruraTabela passes SQL
 * command text and a table name to the SerializeJSON stored procedure, reads the XML it returns in
 * an output parameter, and converts it to JSON through XMLtoJSON. GeraArquivo writes such text to
 * a file, creating the folder and replacing any existing file. Connections and logging come from
 * the inherited CnBanco and GravarLog, and errors are logged, returning null or writing nothing.
 */
using System;
using System.Data.SqlClient;
using Newtonsoft.Json;
using System.IO;
using System.Reflection;
using System.Data;
using System.Xml;

namespace calviFen.StandAlone.Resources.Class.Abstract
{
    public abstract class GeradorDeArquivos : XMLConfiguracoes
    {
        protected string Arquivo;

        protected string GerarJSONEstruraTabela(string Comando, string Tabela = "")
        {
            try
            {
                // Each CnBanco read returns a newly opened connection, so this check and the
                // command below each get a separate connection.
                if (CnBanco.State != ConnectionState.Open)
                    CnBanco.Open();

                var cmd = new SqlCommand("DBO.SerializeJSON  ", CnBanco);

                // @Retorno is an output parameter of up to 800000 characters that carries the
                // procedure's XML result; a DBNull result makes the method return null.
                var result = cmd.Parameters.Add("@Retorno", SqlDbType.NVarChar, 800000);

                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@ParameterSQL", SqlDbType.NVarChar, 800000));
                cmd.Parameters["@ParameterSQL"].Value = Comando;
                cmd.Parameters.Add(new SqlParameter("@NomeTabela", SqlDbType.NVarChar, 800000));
                cmd.Parameters["@NomeTabela"].Value = Tabela;
                result.Direction = ParameterDirection.Output;
                cmd.ExecuteNonQuery();

                if (cmd.Parameters["@Retorno"].Value != DBNull.Value)
                {
                    return XMLtoJSON((string)cmd.Parameters["@Retorno"].Value);
                }
                return null;

            }
            catch (Exception ex)
            {
                GravarLog(ex.Message, ex.ToString(), MethodBase.GetCurrentMethod().Name);
                return null;
            }
        }

        //Metodo de conversão do XML para JSON
        private string XMLtoJSON(string xml)
        {
            try
            {
                XmlDocument doc = new XmlDocument { XmlResolver = null };
                doc.LoadXml(xml);

                string jsonText = JsonConvert.SerializeXmlNode(doc);
                // Json.NET renders an element with xsi:nil="true" as {"@xsi:nil":"true"};
                // replacing that text turns such elements into JSON null values.
                string jsonSubstituir = "{\"@xsi:nil\":\"true\"}";
                jsonText = jsonText.Replace(jsonSubstituir, "null");
                return jsonText;
            }
            catch (Exception ex)
            {
                GravarLog(ex.Message, ex.ToString(), MethodBase.GetCurrentMethod().Name);
                return null;
            }
        }

        //Metodo de gravação em arquivo JSON
        public void GeraArquivo(string Nome, string Dados)
        {


            try
            {
                var fileInfo = new FileInfo(Nome);
                var Caminho = fileInfo.Directory.FullName;

                if (!Directory.Exists(Caminho))
                    Directory.CreateDirectory(Caminho);

                // Recria arquivo.  
                if (File.Exists(Nome))
                    File.Delete(Nome);

                // Gera texto JSON.  
                using (StreamWriter LoteJson = new StreamWriter(Nome))
                {
                    // WriteLine adds a line terminator after the data.
                    LoteJson.WriteLine(Dados);
                    LoteJson.Flush();
                }
            }
            catch (Exception ex)
            {
                GravarLog(ex.Message, ex.ToString(), MethodBase.GetCurrentMethod().Name);
            }

        }
    }
}
