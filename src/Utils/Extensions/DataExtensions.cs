using System;
using System.Data;
using calviFen.StandAlone.Resources.Class.Helpers;

namespace calviFen.Utils.Extensions
{
    public static class DataExtensions
    {
        //Metodo que le a coluna do registro convertida para o tipo informado
        public static T To<T>(this IDataRecord registro, string coluna)
        {
            var valor = registro[coluna];
            // DBNull gives default(T), such as 0 for int or null for string. Any other value goes
            // through Convert.ChangeType, which throws when it cannot convert.
            return valor == DBNull.Value ? default(T) : (T)Convert.ChangeType(valor, typeof(T));
        }

        //Metodo que obtem o tipo SQL do tipo .NET
        public static SqlDbType GetDbType(this Type tipo)
        {
            return SqlHelper.GetDbType(tipo);
        }
    }
}
