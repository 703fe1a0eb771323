using System;
using Dapper;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace Beltaro.Inventory.Core.Domain
{
    /// <summary>
    /// Provides extension helpers for the Dapper class.
    /// </summary>
    public static class DapperExtensions
    {
        /// <summary>
        /// Reproduces  the Dapper <see cref="Dapper.Query{T}(IDbConnection,string,object,IDbTransaction,bool,int?,System.Data.CommandType?)"/>
        /// however it also automatically trims any string properties. I needed this given that I am mapping
        /// char(n) fields to C# strings.
        /// </summary>
        public static IEnumerable<T> Query<T>(this IDbConnection cnn, string sql, object param = null, IDbTransaction transaction = null, bool buffered = true, int? commandTimeout = null, CommandType? commandType = null)
        {
            // Get the results from dapper.
            IEnumerable<T> result = SqlMapper.Query<T>(cnn, sql, param, transaction, buffered, commandTimeout, commandType);

            // trim the strings.
            IEnumerable<T> trimmedResults = TrimStrings(result.ToList());

            // Results are always materialised by ToList before trimming, so buffered=false still
            // loads every row into memory.
            return trimmedResults;
        }

        /// <summary>
        /// Common logic to trim the string properties (if there are any) on any objects
        /// in the results.
        ///
        /// Note: you could probably change the first where clause in the LINQ statement to check for custom
        /// attributes and ignore some fields.
        /// </summary>
        private static IEnumerable<T> TrimStrings<T>(IList<T> objects)
        {
            // Only public instance string properties with both getter and setter are trimmed;
            // other members are left as Dapper filled them.
            var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                                    .Where(x => x.PropertyType == typeof(string)
                                    && x.CanRead && x.CanWrite);

            foreach (var property in properties)
            {
                foreach (var instance in objects)
                {
                    var unsafeValue = (string)property.GetValue(instance);
                    // Null stays null; only non-null values are trimmed and written back.
                    var safeValue = unsafeValue.SafeTrim();
                    property.SetValue(instance, safeValue);
                }
            }

            return objects;
        }

        /// <summary>
        /// strings can be null. Source.Trim() will cause an exception if
        /// source is null. This method just prevents us from having to do a null
        /// check.
        /// </summary>
        private static string SafeTrim(this string source)
        {
            return (source == null ? null : source.Trim());
        }
    }
}
