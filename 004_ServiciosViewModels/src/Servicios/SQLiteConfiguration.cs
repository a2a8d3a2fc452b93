/*
 * Configures EF6 to run on System.Data.SQLite and prepares each opened connection for the SQL that
 * EF generates. The constructor registers the provider factories and services and adds
 * FunctionsInterceptor. EF calls the interceptor's Opened method after every connection opens,
 * which turns on foreign keys and binds C# versions of the missing functions to that connection.
 * Funcion wraps each lambda so that a NULL argument yields NULL. The date functions read values
 * through Fecha and return text in Formato.
 */
using System;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Infrastructure.Interception;
using System.Data.SQLite;
using System.Data.SQLite.EF6;
using System.Globalization;

namespace Servicios
{
    /// <summary>
    /// EF6 on SQLite: the provider under both invariant names, and the SQL functions that the EF6 provider
    /// emits and plain SQLite lacks (CHARINDEX, Reverse, last_rows_affected, TruncateTime, AddDays, DiffDays),
    /// and the foreign keys of schema.sql enforced on each connection (System.Data.SQLite 2.0 ignores "Foreign Keys=True").
    /// </summary>
    public class SQLiteConfiguration : DbConfiguration
    {
        public SQLiteConfiguration()
        {
            // The EF6 provider services come from the EF6 factory and are registered under both
            // invariant names, so either name in a connection string resolves to the same
            // services.
            var services = (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices));
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            SetProviderServices("System.Data.SQLite", services);
            SetProviderServices("System.Data.SQLite.EF6", services);
            AddInterceptor(new FunctionsInterceptor());
        }

        /// <summary>
        /// The F digits drop trailing zeros, so a whole-second value gets no fraction and no dot:
        /// midnight renders as the date followed by 00:00:00.
        /// </summary>
        private const string Formato = "yyyy-MM-dd HH:mm:ss.FFFFFFF";

        private static DateTime Fecha(object valor)
        {
            // Values that arrive as text are parsed with the invariant culture; a string that is
            // not a date throws FormatException.
            return valor is DateTime ? (DateTime)valor : DateTime.Parse(Convert.ToString(valor, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        private class Funcion : SQLiteFunction
        {
            private readonly Func<object[], object> _f;

            public Funcion(Func<object[], object> f)
            {
                _f = f;
            }

            public override object Invoke(object[] args)
            {
                // A NULL or DBNull in any argument makes the whole call return NULL before the
                // lambda runs, so the lambdas below never convert a null.
                foreach (var a in args)
                    if (a == null || a is DBNull) return null;
                return _f(args);
            }
        }

        private class FunctionsInterceptor : IDbConnectionInterceptor
        {
            private static void Bind(SQLiteConnection c, string name, int args, Func<object[], object> f)
            {
                // Binds on this connection only, as a scalar function with this exact argument
                // count.
                c.BindFunction(new SQLiteFunctionAttribute(name, args, FunctionType.Scalar), new Funcion(f));
            }

            public void Opened(DbConnection connection, DbConnectionInterceptionContext interceptionContext)
            {
                var c = connection as SQLiteConnection;
                // Non-SQLite connections pass through untouched.
                if (c == null) return;
                using (var pragma = c.CreateCommand())
                {
                    // SQLite keeps this setting per connection, so it is issued again on every
                    // open.
                    pragma.CommandText = "PRAGMA foreign_keys = ON";
                    pragma.ExecuteNonQuery();
                }
                // Arguments are (search, text), and the result is 1-based with 0 for not found.
                // CHARINDEX('b','abc') gives IndexOf 1 plus 1 = 2, and CHARINDEX('x','abc') gives
                // -1 plus 1 = 0. The comparison ignores case.
                Bind(c, "CHARINDEX", 2, a => Convert.ToString(a[1]).IndexOf(Convert.ToString(a[0]), StringComparison.OrdinalIgnoreCase) + 1);
                Bind(c, "Reverse", 1, a => { var s = Convert.ToString(a[0]).ToCharArray(); Array.Reverse(s); return new string(s); });
                // Reads Changes from the same connection captured by the lambda, so it reports the
                // rows changed by the last statement run on it.
                Bind(c, "last_rows_affected", 0, a => c.Changes);
                Bind(c, "TruncateTime", 1, a => Fecha(a[0]).Date.ToString(Formato, CultureInfo.InvariantCulture));
                Bind(c, "AddDays", 2, a => Fecha(a[0]).AddDays(Convert.ToDouble(a[1])).ToString(Formato, CultureInfo.InvariantCulture));
                // Second argument minus first, with times dropped: 23:00 one day to 01:00 the next
                // counts as 1, and the reverse order gives -1.
                Bind(c, "DiffDays", 2, a => (int)(Fecha(a[1]).Date - Fecha(a[0]).Date).TotalDays);
            }

            /// <summary>
            /// The remaining interface members are required by IDbConnectionInterceptor but need no
            /// action.
            /// </summary>
            public void Opening(DbConnection connection, DbConnectionInterceptionContext interceptionContext) { }
            public void BeginningTransaction(DbConnection connection, BeginTransactionInterceptionContext interceptionContext) { }
            public void BeganTransaction(DbConnection connection, BeginTransactionInterceptionContext interceptionContext) { }
            public void Closing(DbConnection connection, DbConnectionInterceptionContext interceptionContext) { }
            public void Closed(DbConnection connection, DbConnectionInterceptionContext interceptionContext) { }
            public void ConnectionStringGetting(DbConnection connection, DbConnectionInterceptionContext<string> interceptionContext) { }
            public void ConnectionStringGot(DbConnection connection, DbConnectionInterceptionContext<string> interceptionContext) { }
            public void ConnectionStringSetting(DbConnection connection, DbConnectionPropertyInterceptionContext<string> interceptionContext) { }
            public void ConnectionStringSet(DbConnection connection, DbConnectionPropertyInterceptionContext<string> interceptionContext) { }
            public void ConnectionTimeoutGetting(DbConnection connection, DbConnectionInterceptionContext<int> interceptionContext) { }
            public void ConnectionTimeoutGot(DbConnection connection, DbConnectionInterceptionContext<int> interceptionContext) { }
            public void DatabaseGetting(DbConnection connection, DbConnectionInterceptionContext<string> interceptionContext) { }
            public void DatabaseGot(DbConnection connection, DbConnectionInterceptionContext<string> interceptionContext) { }
            public void DataSourceGetting(DbConnection connection, DbConnectionInterceptionContext<string> interceptionContext) { }
            public void DataSourceGot(DbConnection connection, DbConnectionInterceptionContext<string> interceptionContext) { }
            public void Disposing(DbConnection connection, DbConnectionInterceptionContext interceptionContext) { }
            public void Disposed(DbConnection connection, DbConnectionInterceptionContext interceptionContext) { }
            public void EnlistingTransaction(DbConnection connection, EnlistTransactionInterceptionContext interceptionContext) { }
            public void EnlistedTransaction(DbConnection connection, EnlistTransactionInterceptionContext interceptionContext) { }
            public void ServerVersionGetting(DbConnection connection, DbConnectionInterceptionContext<string> interceptionContext) { }
            public void ServerVersionGot(DbConnection connection, DbConnectionInterceptionContext<string> interceptionContext) { }
            public void StateGetting(DbConnection connection, DbConnectionInterceptionContext<System.Data.ConnectionState> interceptionContext) { }
            public void StateGot(DbConnection connection, DbConnectionInterceptionContext<System.Data.ConnectionState> interceptionContext) { }
        }
    }
}
