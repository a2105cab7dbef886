/*
 * Opens a new connection for each call and disposes it before returning, so no connection or
 * transaction is shared between calls. The model methods build their statements from reflection:
 * Select and GetModel add a WHERE to a SELECT on the quoted type name, ToList copies same-named
 * columns onto properties, and Insert and Update list a model's properties in order and bind their
 * values to @p0, @p1 and so on.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using Mono.Data.Sqlite;

namespace QuasaLia.WACommon.Utility
{
    /// <summary>
    /// Runs parameterised SQL (@p0, @p1, ...) on the site's SQLite database and fills models from rows
    /// by property name; a model's table carries its class name.
    /// </summary>
    public static class DbHelper
    {
        /// <summary>
        /// Returns an already open command whose connection the caller must dispose. A null
        /// argument is bound as SQL NULL.
        /// </summary>
        private static SqliteCommand Command(string sql, object[] args)
        {
            SqliteConnection conn = new SqliteConnection(ConfigurationManager.ConnectionStrings["WA"].ConnectionString);
            conn.Open();
            SqliteCommand cmd = new SqliteCommand(sql, conn);
            for (int i = 0; i < args.Length; i++)
            {
                cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
            }
            return cmd;
        }

        public static DataTable Query(string sql, params object[] args)
        {
            // The connection is disposed as well as the command, because disposing the command
            // leaves its connection open. Load reads every row before either is disposed.
            using (SqliteCommand cmd = Command(sql, args))
            using (cmd.Connection)
            {
                DataTable table = new DataTable();
                table.Load(cmd.ExecuteReader());
                return table;
            }
        }

        public static object Execute(string sql, params object[] args)
        {
            using (SqliteCommand cmd = Command(sql, args))
            using (cmd.Connection)
            {
                return cmd.ExecuteScalar();
            }
        }

        public static DataTable Select<T>(string where, params object[] args)
        {
            return Query("SELECT * FROM \"" + typeof(T).Name + "\" WHERE " + where, args);
        }

        public static List<T> GetModelList<T>(string where, params object[] args) where T : new()
        {
            return ToList<T>(Select<T>(where, args));
        }

        private static List<T> ToList<T>(DataTable table) where T : new()
        {
            List<T> list = new List<T>();
            foreach (DataRow row in table.Rows)
            {
                T model = new T();
                foreach (var p in typeof(T).GetProperties())
                {
                    // Columns the model lacks and NULL cells are skipped, so those properties keep
                    // their defaults.
                    if (table.Columns.Contains(p.Name) && row[p.Name] != DBNull.Value)
                    {
                        // SQLite returns integers as 64-bit values, so each value is converted to
                        // the property's type, or to the underlying type of a nullable one. For
                        // example, a stored 5 becomes int 5 for an int? property.
                        Type type = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                        p.SetValue(model, Convert.ChangeType(row[p.Name], type), null);
                    }
                }
                list.Add(model);
            }
            return list;
        }

        public static T GetModel<T>(string key, object id) where T : new()
        {
            // The key column is placed in the WHERE clause unquoted. When no row matches, the
            // result is default(T), which is null for a class.
            return GetModelList<T>(key + "=@p0", id).FirstOrDefault();
        }

        /// <summary>Inserts every property but the table's own generated key; returns the new row's id.</summary>
        public static int Insert(object model, string generatedKey)
        {
            // A null generatedKey matches no property name, so every property, the key included,
            // is inserted.
            var props = model.GetType().GetProperties().Where(p => p.Name != generatedKey).ToArray();
            string sql = string.Format("INSERT INTO \"{0}\" (\"{1}\") VALUES ({2}); SELECT last_insert_rowid();",
                model.GetType().Name, string.Join("\",\"", props.Select(p => p.Name)),
                string.Join(",", props.Select((p, i) => "@p" + i)));
            return Convert.ToInt32(Execute(sql, props.Select(p => p.GetValue(model, null)).ToArray()));
        }

        public static void Update(object model, string key)
        {
            // OrderBy is stable and sorts false before true, so the key property goes last. For
            // ProjectBack keyed on BackID, the six other properties become @p0 to @p5 in SET, and
            // BackID becomes @p6 in WHERE.
            var props = model.GetType().GetProperties().OrderBy(p => p.Name == key).ToArray();
            string sql = string.Format("UPDATE \"{0}\" SET {1} WHERE \"{2}\"=@p{3}", model.GetType().Name,
                string.Join(",", props.Take(props.Length - 1).Select((p, i) => "\"" + p.Name + "\"=@p" + i)),
                key, props.Length - 1);
            Execute(sql, props.Select(p => p.GetValue(model, null)).ToArray());
        }
    }
}
