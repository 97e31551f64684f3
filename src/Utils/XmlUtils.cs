using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace calviFen.Utils
{
    public static class XmlUtils
    {
        //Metodo que converte o texto XML no objeto do tipo informado
        public static T Deserializar<T>(string xml)
        {
            // Throws InvalidOperationException on malformed XML or a root element that does not
            // match T.
            using (var leitor = new StringReader(xml))
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
        }

        //Metodo que converte o objeto em texto XML, indentado ou nao
        public static string Serializar(object objeto, bool indentar)
        {
            using (var escritor = new StringWriter())
            {
                // The inner using disposes the XmlWriter before the StringWriter is read, which
                // flushes its buffered output. The declaration says utf-16, because that is the
                // encoding of a StringWriter.
                using (var xml = XmlWriter.Create(escritor, new XmlWriterSettings { Indent = indentar }))
                    new XmlSerializer(objeto.GetType()).Serialize(xml, objeto);
                return escritor.ToString();
            }
        }
    }
}
