/*
 * Describes one primary-key column: its table, its column name and whether it is an identity
 * column. Values are set only through the constructor.
 */
namespace calviFen.StandAlone.Resources.Class
{
    public class ChavePrimaria
    {
        public string Tabela { get; private set; }
        public string Coluna { get; private set; }
        public bool Identity { get; private set; }

        public ChavePrimaria(string tabela, string coluna, bool identity)
        {
            this.Tabela = tabela;
            this.Coluna = coluna;
            this.Identity = identity;
        }
    }
}
