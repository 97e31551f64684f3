// Stand-in da biblioteca do fabricante Questor.Empresarial.Bibliotecas.Criptografias (CriptografiaServico),
// que nenhum registro de pacotes serve: so os membros que o calviFen.StandAlone chama, com AES do proprio .NET.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Questor.Empresarial.Bibliotecas.Criptografias
{
    public class CriptografiaServico
    {
        private static readonly byte[] Chave = SHA256.HashData(Encoding.UTF8.GetBytes("calviFen.StandAlone"));

        //Metodo que criptografa (criptografar = true) ou descriptografa (false) um texto em Base64
        public string clsCrypto(string texto, bool criptografar)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Chave;
                if (criptografar)
                    return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(texto), new byte[16]));

                return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(texto), new byte[16]));
            }
        }

        //Metodo que cifra a senha do usuario
        public string Cifra(string texto)
        {
            return clsCrypto(texto, true);
        }
    }
}
