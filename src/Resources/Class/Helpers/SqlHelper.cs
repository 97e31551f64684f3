using System;
using System.Collections.Generic;
using System.Data;

namespace calviFen.StandAlone.Resources.Class.Helpers
{
    /// <summary>
    /// Classe auxiliar que mapeia tipos .NET para tipos do banco de dados SQL
    /// </summary>
    public class SqlHelper
    {
        /// <summary>
        /// Keys must match exactly. Nullable types such as int? and enums are absent, and float and
        /// double map to Decimal rather than Float.
        /// </summary>
        static Dictionary<Type, SqlDbType> typeMap = new Dictionary<Type, SqlDbType>
        {
            [typeof(string)] = SqlDbType.NVarChar,
            [typeof(char[])] = SqlDbType.NVarChar,
            [typeof(byte)] = SqlDbType.TinyInt,
            [typeof(short)] = SqlDbType.SmallInt,
            [typeof(int)] = SqlDbType.Int,
            [typeof(long)] = SqlDbType.BigInt,
            [typeof(byte[])] = SqlDbType.Image,
            [typeof(bool)] = SqlDbType.Bit,
            [typeof(DateTime)] = SqlDbType.DateTime,
            [typeof(DateTimeOffset)] = SqlDbType.DateTimeOffset,
            [typeof(decimal)] = SqlDbType.Decimal,
            [typeof(float)] = SqlDbType.Decimal,
            [typeof(double)] = SqlDbType.Decimal,
            [typeof(TimeSpan)] = SqlDbType.Time
        };

        /// <summary>
        /// Classe Auxiliar para Descobrir o Tipo.
        /// </summary>
        protected SqlHelper()
        {
        }

        /// <summary>
        /// Obtem o Tipo de Banco de dados SQL
        /// </summary>
        /// <param name="giveType">Tipo de Entrada</param>
        /// <returns>Nome do tipo no Sql</returns>
        #region GetDbType
        public static SqlDbType GetDbType(Type giveType)
        {
            // Any type not in the map raises ArgumentException. A null type fails earlier with
            // ArgumentNullException from ContainsKey.
            if (typeMap.ContainsKey(giveType))
            {
                return typeMap[giveType];
            }
            throw new ArgumentException($"{giveType.FullName} o tipo não é na Classe ${nameof(SqlHelper)} .NET.");
        }
        #endregion

        /// <summary>
        /// Obtem o Tipo de Banco de dados SQL baseado no Tipo enviado
        /// </summary>
        /// <typeparam name="T">Tipo</typeparam>
        #region GetDbType<T>
        public static SqlDbType GetDbType<T>()
        {
            // For example, GetDbType<long>() returns BigInt, GetDbType<double>() returns Decimal,
            // and GetDbType<int?>() throws.
            return GetDbType(typeof(T));
        }
        #endregion
    }
}
