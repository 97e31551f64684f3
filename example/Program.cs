// Exemplo: a parte do chamador da biblioteca. Antes, inicie o SQL Server stand-in (veja o README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using calviFen.StandAlone;
using calviFen.StandAlone.Resources.Class;
using calviFen.StandAlone.Resources.Class.Abstract;
using Questor.Empresarial.Bibliotecas.Criptografias;

/// <summary>
/// ExportarDados writes whatever GerarJSONEstruraTabela returns for the price table into
/// TabelaPrecos_1.JSON in the configured import folder, the same file Main reads back and prints
/// right after calling it.
/// </summary>
class Exportador : ExportacaoDeDados
{
    public override void ExportarDados()
    {
        GeraArquivo(Path.Combine(Configuracoes.CaminhoImportacao, "TabelaPrecos_1.JSON"),
            GerarJSONEstruraTabela("SELECT * FROM dbo.TBL_TABELA_PRECOS", "TBL_TABELA_PRECOS"));
    }
}

class Importador : ImportadorJson
{
    /// <summary>
    /// Each read of Importacao builds a new dictionary keyed by the database table names.
    /// </summary>
    public override Dictionary<string, string> Importacao => new Dictionary<string, string>
    {
        ["TBL_TABELA_PRECOS"] = "TabelaPrecos",
        ["TBL_USUARIOS"] = "Usuarios",
        ["TBL_PDV_STANDALONE_REGISTROS_EXCLUIDOS"] = "RegistrosExcluidos"
    };

    public void Mostrar(string tabela)
    {
        // Each row becomes name=value pairs joined by " | ", so a row with ID 1 and NOME A prints
        // as "  TBL_USUARIOS: ID=1 | NOME=A".
        foreach (var linha in GetData($"SELECT * FROM dbo.{tabela}", null,
            r => string.Join(" | ", Enumerable.Range(0, r.FieldCount).Select(i => $"{r.GetName(i)}={r.GetValue(i)}"))))
            Console.WriteLine($"  {tabela}: {linha}");
    }
}

class Program
{
    static void Main()
    {
        // Relative paths used from here on resolve against the executable's folder.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        File.WriteAllText(Globais.DsCaminhoArquivoConfiguracaoEmpresarial, "<conexao><ip>127.0.0.1,14330</ip><bd>ERP</bd><user>sa</user>"
            + $"<password>{new CriptografiaServico().clsCrypto("calviFen", true)}</password></conexao>");

        var configuracoes = new XMLConfiguracoes();
        // The import folder is created if it is missing, and saved to the configuration before the
        // dumps are copied into it.
        configuracoes.Configuracoes.CaminhoImportacao = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "importacao")).FullName;
        configuracoes.GravarConfiguracoes();
        foreach (var dump in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "dumps")))
            File.Copy(dump, Path.Combine(configuracoes.Configuracoes.CaminhoImportacao, Path.GetFileName(dump)), true);

        var importador = new Importador();
        var tabelas = new[] { "TBL_TABELA_PRECOS", "TBL_TABELA_PRECOS_ITENS", "TBL_USUARIOS" };
        Console.WriteLine("Antes:");
        Array.ForEach(tabelas, importador.Mostrar);

        new Exportador().ExportarDados();
        Console.WriteLine("Exportado: " + File.ReadAllText(Path.Combine(configuracoes.Configuracoes.CaminhoImportacao, "TabelaPrecos_1.JSON")));

        // The same three tables are listed again, so the output can be compared with the listing
        // taken before export and import.
        importador.ImportarESalvar();
        Console.WriteLine("Depois da importacao:");
        Array.ForEach(tabelas, importador.Mostrar);
    }
}
