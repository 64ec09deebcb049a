// Stand-in for the EasyGame framework: the MySQL helper, on MySql.Data.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;

namespace EasyGame
{
    public static class Game
    {
        /// <summary>
        /// Values bind as @p0, @p1, … in order. Rows map to public fields by column name: NULL leaves
        /// the field as it is, other types go through Convert.ChangeType, columns with no field are
        /// skipped. The Async forms run the database work off the caller's thread.
        /// </summary>
        public static class DatabaseMysql
        {
            public static string ConnectionString { get; private set; }

            public static void Initialize(string connectionString) { ConnectionString = connectionString; }

            private static MySqlCommand Command(MySqlConnection conn, string sql, object[] args)
            {
                var cmd = new MySqlCommand(sql, conn);

                for (int i = 0; i < args.Length; ++i)
                    cmd.Parameters.AddWithValue("@p" + i, args[i] is Enum e ? Convert.ToInt32(e) : args[i]);

                return cmd;
            }

            private static T Open<T>(string connectionString, Func<MySqlConnection, T> work)
            {
                using (var conn = new MySqlConnection(connectionString))
                {
                    conn.Open();
                    return work(conn);
                }
            }

            private static List<T> Rows<T>(MySqlConnection conn, string sql, object[] args, Func<DbDataReader, T> read)
            {
                var list = new List<T>();

                using (var reader = Command(conn, sql, args).ExecuteReader())
                {
                    while (reader.Read())
                        list.Add(read(reader));
                }

                return list;
            }

            public static void ExecuteSQL(string sql, params object[] args)
            {
                Open(ConnectionString, conn => Command(conn, sql, args).ExecuteNonQuery());
            }

            public static Task ExecuteSQLAsync(string sql, params object[] args) { return ExecuteNonQueryAsync(sql, args); }

            public static Task<int> ExecuteNonQueryAsync(string sql, params object[] args)
            {
                var connectionString = ConnectionString;
                return Task.Run(() => Open(connectionString, conn => Command(conn, sql, args).ExecuteNonQuery()));
            }

            public static List<T> QueryObjects<T>(string sql, params object[] args) where T : new()
            {
                return Open(ConnectionString, conn => Rows(conn, sql, args, ReadObject<T>));
            }

            public static Task<List<T>> QueryObjectsAsync<T>(string sql, params object[] args) where T : new()
            {
                return QueryObjectsUseConnAsync<T>(ConnectionString, sql, args);
            }

            public static Task<List<T>> QueryObjectsUseConnAsync<T>(string connectionString, string sql, params object[] args) where T : new()
            {
                return Task.Run(() => Open(connectionString, conn => Rows(conn, sql, args, ReadObject<T>)));
            }

            /// <summary>The first column of each row.</summary>
            public static Task<List<T>> QueryValuesAsync<T>(string sql, params object[] args)
            {
                var connectionString = ConnectionString;
                return Task.Run(() => Open(connectionString, conn => Rows(conn, sql, args, r => (T)Convert.ChangeType(r.GetValue(0), typeof(T)))));
            }

            public static object ExecuteScalar(MySqlConnection conn, string sql, params object[] args)
            {
                return Command(conn, sql, args).ExecuteScalar();
            }

            public static MySqlDataReader ExecuteReader(MySqlConnection conn, string sql, params object[] args)
            {
                return Command(conn, sql, args).ExecuteReader();
            }

            public static T ReadObject<T>(DbDataReader reader) where T : new()
            {
                object obj = new T();

                for (int i = 0; i < reader.FieldCount; ++i)
                {
                    var field = typeof(T).GetField(reader.GetName(i));
                    var value = reader.GetValue(i);

                    if (field == null || value is DBNull)
                        continue;

                    field.SetValue(obj, field.FieldType.IsInstanceOfType(value) ? value : Convert.ChangeType(value, field.FieldType));
                }

                return (T)obj;
            }
        }
    }
}
