// Stand-in do servidor SQL Server do ERP, que estas maquinas nao tem: escuta em 127.0.0.1 e fala o bastante
// de TDS (protocolo do SQL Server) para o System.Data.SqlClient conectar e rodar os comandos do
// calviFen.StandAlone, que o BancoSqlite executa. Uso: SqlServer <porta> <senha> <script.sql>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace calviFen.Stubs.SqlServer
{
    public class ServidorTds
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly Dictionary<Type, (byte Tipo, byte Tamanho)> TiposTds = new Dictionary<Type, (byte, byte)>
        {
            [typeof(byte)] = (0x26, 1),
            [typeof(short)] = (0x26, 2),
            [typeof(int)] = (0x26, 4),
            [typeof(long)] = (0x26, 8),
            [typeof(bool)] = (0x68, 1),
            [typeof(double)] = (0x6D, 8),
            [typeof(DateTime)] = (0x6F, 8)
        };

        private readonly TcpListener ouvinte;
        private readonly string senha;
        public BancoSqlite Banco { get; }
        public int Porta => ((IPEndPoint)ouvinte.LocalEndpoint).Port;

        public ServidorTds(int porta, string senha, string script)
        {
            Banco = new BancoSqlite(script);
            this.senha = senha;
            ouvinte = new TcpListener(IPAddress.Loopback, porta);
            ouvinte.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var cliente = ouvinte.AcceptTcpClient();
                    new Thread(() => Atender(cliente)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            var servidor = new ServidorTds(int.Parse(args[0]), args[1], File.ReadAllText(args[2]));
            Console.WriteLine($"SQL Server (stand-in) em 127.0.0.1,{servidor.Porta}");
            Thread.Sleep(Timeout.Infinite);
        }

        //Metodo que atende uma conexao: cada mensagem do cliente recebe a sua resposta
        private void Atender(TcpClient cliente)
        {
            var identityInsert = new HashSet<string>();
            using (cliente)
            using (var rede = cliente.GetStream())
            {
                try
                {
                    while (true)
                    {
                        var (tipo, dados) = LerMensagem(rede);
                        var resposta = new BinaryWriter(new MemoryStream());
                        var conectado = true;
                        switch (tipo)
                        {
                            case 0x12:
                                // The prelogin reply is fixed and does not depend on what the
                                // client sends.
                                resposta.Write(new byte[] { 0, 0, 16, 0, 6, 1, 0, 22, 0, 1, 2, 0, 23, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2, 0 });
                                break;
                            case 0x10:
                                conectado = Login(dados, resposta);
                                break;
                            case 0x01:
                                Executar(resposta, 0xFD, () => Banco.Executar(Texto(dados, BitConverter.ToInt32(dados, 0), dados.Length), new Dictionary<string, object>(), identityInsert), null);
                                break;
                            case 0x03:
                                Rpc(dados, resposta, identityInsert);
                                break;
                            default:
                                Done(resposta, 0xFD, 0x20, 0);
                                break;
                        }
                        Enviar(rede, ((MemoryStream)resposta.BaseStream).ToArray());
                        if (!conectado)
                            return;
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        //Metodo que le uma mensagem inteira (um ou mais pacotes TDS)
        private static (byte Tipo, byte[] Dados) LerMensagem(Stream rede)
        {
            var dados = new MemoryStream();
            byte[] cabecalho;
            do
            {
                cabecalho = LerBytes(rede, 8);
                dados.Write(LerBytes(rede, (cabecalho[2] << 8 | cabecalho[3]) - 8));
            }
            while ((cabecalho[1] & 1) == 0);
            return (cabecalho[0], dados.ToArray());
        }

        private static byte[] LerBytes(Stream rede, int quantidade)
        {
            var bytes = new byte[quantidade];
            rede.ReadExactly(bytes);
            return bytes;
        }

        //Metodo que envia a resposta em pacotes de ate 4096 bytes
        private static void Enviar(Stream rede, byte[] resposta)
        {
            int posicao = 0;
            byte numero = 1;
            do
            {
                // Packets are always at most 4096 bytes, ignoring the packet size the client
                // negotiates in LOGIN7, which SQL Server would use.
                int tamanho = Math.Min(4088, resposta.Length - posicao);
                bool ultimo = posicao + tamanho == resposta.Length;
                rede.Write(new byte[] { 0x04, (byte)(ultimo ? 1 : 0), (byte)((tamanho + 8) >> 8), (byte)(tamanho + 8), 0, 0, numero++, 0 });
                rede.Write(resposta, posicao, tamanho);
                posicao += tamanho;
            }
            while (posicao < resposta.Length);
        }

        //Metodo que confere a senha do LOGIN7 e responde com o LOGINACK ou com o erro de login
        private bool Login(byte[] dados, BinaryWriter resposta)
        {
            var usuario = Texto(dados, BitConverter.ToUInt16(dados, 40), BitConverter.ToUInt16(dados, 40) + 2 * BitConverter.ToUInt16(dados, 42));
            var cifrada = dados.Skip(BitConverter.ToUInt16(dados, 44)).Take(2 * BitConverter.ToUInt16(dados, 46))
                .Select(b => (byte)(((b ^ 0xA5) << 4) | ((b ^ 0xA5) >> 4))).ToArray();
            // Only the password is checked, so any user name is accepted, while SQL Server also
            // checks that the login exists.
            if (Encoding.Unicode.GetString(cifrada) != senha)
            {
                Erro(resposta, 18456, 14, $"Login failed for user '{usuario}'.");
                Done(resposta, 0xFD, 0x02, 0);
                return false;
            }

            // The session always reports master as its database, even when the login names another
            // database, which SQL Server would switch to.
            EnvChange(resposta, 1, Encoding.Unicode.GetBytes("master"), true);
            EnvChange(resposta, 7, Collation, false);
            resposta.Write((byte)0xAD);
            resposta.Write((ushort)(1 + 4 + 1 + 2 * 10 + 4));
            resposta.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            BVarChar(resposta, "SQL Server");
            resposta.Write(new byte[] { 16, 0, 0, 0 });
            Done(resposta, 0xFD, 0, 0);
            return true;
        }

        //Metodo que atende um RPC: sp_executesql ou a procedure DBO.SerializeJSON
        private void Rpc(byte[] dados, BinaryWriter resposta, HashSet<string> identityInsert)
        {
            var leitor = new BinaryReader(new MemoryStream(dados));
            leitor.ReadBytes(leitor.ReadInt32() - 4);
            int tamanho = leitor.ReadUInt16();
            var procedure = tamanho == 0xFFFF ? (leitor.ReadUInt16() == 10 ? "sp_executesql" : "") : Encoding.Unicode.GetString(leitor.ReadBytes(2 * tamanho)).Trim();
            leitor.ReadUInt16();

            var parametros = new List<(string Nome, object Valor)>();
            while (leitor.BaseStream.Position < leitor.BaseStream.Length)
            {
                var nome = Encoding.Unicode.GetString(leitor.ReadBytes(2 * leitor.ReadByte()));
                leitor.ReadByte();
                parametros.Add((nome, LerValor(leitor)));
            }

            if (procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                // The parameter declaration list in the second argument is skipped, so values are
                // bound without the name and type checks that SQL Server makes against it.
                Executar(resposta, 0xFF, () => Banco.Executar((string)parametros[0].Valor,
                    parametros.Skip(2).ToDictionary(p => p.Nome, p => p.Valor), identityInsert), null);
            }
            else if (procedure.EndsWith("SerializeJSON", StringComparison.OrdinalIgnoreCase))
            {
                var valores = parametros.ToDictionary(p => p.Nome, p => p.Valor, StringComparer.OrdinalIgnoreCase);
                Executar(resposta, 0xFF, () => new List<Resultado>(), () =>
                {
                    var xml = Banco.SerializeJSON(valores["@ParameterSQL"] as string, valores["@NomeTabela"] as string, identityInsert);
                    resposta.Write((byte)0xAC);
                    resposta.Write((ushort)parametros.FindIndex(p => p.Nome.Equals("@Retorno", StringComparison.OrdinalIgnoreCase)));
                    BVarChar(resposta, "@Retorno");
                    resposta.Write((byte)1);
                    resposta.Write(0u);
                    resposta.Write((ushort)1);
                    EscreverTipo(resposta, typeof(string));
                    EscreverValor(resposta, typeof(string), (object)xml ?? DBNull.Value);
                });
            }
            else
            {
                // Any procedure other than sp_executesql or one whose name ends in SerializeJSON
                // fails with error 2812, while SQL Server runs any procedure that exists.
                Erro(resposta, 2812, 16, $"Could not find stored procedure '{procedure}'.");
                Done(resposta, 0xFE, 0x02, 0);
                return;
            }
        }

        //Metodo que executa e escreve os resultados, ou o erro; num RPC (tokenDone 0xFF) fecha com RETURNSTATUS e DONEPROC
        private static void Executar(BinaryWriter resposta, byte tokenDone, Func<List<Resultado>> execucao, Action valoresDeRetorno)
        {
            byte tokenFinal = tokenDone == 0xFF ? (byte)0xFE : tokenDone;
            try
            {
                foreach (var resultado in execucao())
                {
                    resposta.Write((byte)0x81);
                    resposta.Write((ushort)resultado.Colunas.Count);
                    for (int i = 0; i < resultado.Colunas.Count; i++)
                    {
                        resposta.Write(0u);
                        resposta.Write((ushort)1);
                        EscreverTipo(resposta, resultado.Tipos[i]);
                        BVarChar(resposta, resultado.Colunas[i]);
                    }
                    foreach (var linha in resultado.Linhas)
                    {
                        resposta.Write((byte)0xD1);
                        for (int i = 0; i < linha.Length; i++)
                            EscreverValor(resposta, resultado.Tipos[i], linha[i]);
                    }
                    Done(resposta, tokenDone, 0x11, resultado.Linhas.Count);
                }
                valoresDeRetorno?.Invoke();
                if (tokenDone == 0xFF)
                {
                    resposta.Write((byte)0x79);
                    // The return status is always 0 here, not the value the procedure returns as
                    // it would be in SQL Server.
                    resposta.Write(0);
                }
                Done(resposta, tokenFinal, 0, 0);
            }
            catch (Exception ex)
            {
                // Every failure, including SQLite's own, is reported as error 50000 with severity
                // 16 and the exception message, instead of SQL Server's specific error numbers and
                // severities.
                Erro(resposta, 50000, 16, ex.Message);
                Done(resposta, tokenFinal, 0x02, 0);
            }
        }

        private static void EscreverTipo(BinaryWriter resposta, Type tipo)
        {
            if (TiposTds.TryGetValue(tipo, out var tds))
            {
                resposta.Write(tds.Tipo);
                resposta.Write(tds.Tamanho);
                return;
            }
            resposta.Write((byte)0xE7);
            resposta.Write((ushort)0xFFFF);
            resposta.Write(Collation);
        }

        private static void EscreverValor(BinaryWriter resposta, Type tipo, object valor)
        {
            if (!TiposTds.TryGetValue(tipo, out var tds))
            {
                if (valor == DBNull.Value)
                {
                    resposta.Write(ulong.MaxValue);
                    return;
                }
                var texto = Encoding.Unicode.GetBytes((string)valor);
                resposta.Write((ulong)texto.Length);
                if (texto.Length > 0)
                {
                    resposta.Write(texto.Length);
                    resposta.Write(texto);
                }
                resposta.Write(0);
                return;
            }
            if (valor == DBNull.Value)
            {
                resposta.Write((byte)0);
                return;
            }
            resposta.Write(tds.Tamanho);
            switch (valor)
            {
                case DateTime data:
                    resposta.Write((data.Date - new DateTime(1900, 1, 1)).Days);
                    resposta.Write((uint)Math.Round(data.TimeOfDay.TotalSeconds * 300));
                    break;
                case bool logico:
                    resposta.Write(logico);
                    break;
                case double real:
                    resposta.Write(real);
                    break;
                default:
                    resposta.Write(BitConverter.GetBytes(Convert.ToInt64(valor)), 0, tds.Tamanho);
                    break;
            }
        }

        //Metodo que le o valor de um parametro do RPC (tipos que o SqlClient envia para a biblioteca)
        private static object LerValor(BinaryReader leitor)
        {
            byte tipo = leitor.ReadByte();
            if (tipo == 0xE7)
            {
                int maximo = leitor.ReadUInt16();
                leitor.ReadBytes(5);
                if (maximo != 0xFFFF)
                {
                    int tamanho = leitor.ReadUInt16();
                    return tamanho == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(leitor.ReadBytes(tamanho));
                }
                if (leitor.ReadUInt64() == ulong.MaxValue)
                    return DBNull.Value;
                var texto = new MemoryStream();
                for (int parte = leitor.ReadInt32(); parte != 0; parte = leitor.ReadInt32())
                    texto.Write(leitor.ReadBytes(parte));
                return Encoding.Unicode.GetString(texto.ToArray());
            }
            // Only the string type and the types in TiposTds are read, and other parameter types
            // throw NotSupportedException, where SQL Server would accept them.
            if (!TiposTds.Values.Any(t => t.Tipo == tipo))
                throw new NotSupportedException($"Tipo TDS 0x{tipo:X2} nao suportado.");

            leitor.ReadByte();
            var bytes = leitor.ReadBytes(leitor.ReadByte());
            if (bytes.Length == 0)
                return DBNull.Value;
            if (tipo == 0x6F)
                return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(bytes, 0)).AddTicks(BitConverter.ToUInt32(bytes, 4) * TimeSpan.TicksPerSecond / 300);
            if (tipo == 0x6D)
                return bytes.Length == 8 ? BitConverter.ToDouble(bytes) : BitConverter.ToSingle(bytes);
            return bytes.Length switch
            {
                1 => bytes[0],
                2 => BitConverter.ToInt16(bytes),
                4 => BitConverter.ToInt32(bytes),
                _ => BitConverter.ToInt64(bytes)
            };
        }

        private static string Texto(byte[] dados, int inicio, int fim)
        {
            return Encoding.Unicode.GetString(dados, inicio, fim - inicio);
        }

        private static void BVarChar(BinaryWriter resposta, string texto)
        {
            resposta.Write((byte)texto.Length);
            resposta.Write(Encoding.Unicode.GetBytes(texto));
        }

        private static void EnvChange(BinaryWriter resposta, byte tipo, byte[] valor, bool texto)
        {
            resposta.Write((byte)0xE3);
            resposta.Write((ushort)(3 + valor.Length));
            resposta.Write(tipo);
            resposta.Write((byte)(texto ? valor.Length / 2 : valor.Length));
            resposta.Write(valor);
            resposta.Write((byte)0);
        }

        private static void Erro(BinaryWriter resposta, int numero, byte classe, string mensagem)
        {
            resposta.Write((byte)0xAA);
            resposta.Write((ushort)(4 + 1 + 1 + 2 + 2 * mensagem.Length + 1 + 1 + 4));
            resposta.Write(numero);
            resposta.Write((byte)1);
            resposta.Write(classe);
            resposta.Write((ushort)mensagem.Length);
            resposta.Write(Encoding.Unicode.GetBytes(mensagem));
            resposta.Write((ushort)0);
            resposta.Write(1);
        }

        private static void Done(BinaryWriter resposta, byte token, ushort status, long linhas)
        {
            resposta.Write(token);
            resposta.Write(status);
            resposta.Write((ushort)0xC1);
            resposta.Write(linhas);
        }
    }
}
