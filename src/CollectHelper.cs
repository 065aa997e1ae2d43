/*
 * Holds the state and helpers the collectors share: the search client, asset tag, timestamp and
 * base connection string, a Postgres query helper that returns rows as dynamic objects, and a
 * console report for failed index calls.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using Nest;
using Newtonsoft.Json;
using Npgsql;

namespace elkcollect.Helper
{
    public static partial class CollectHelper
    {
        internal static ElasticClient _elk;
        internal static string asset_tag;
        internal static DateTime _date;
        internal static string _connection_string;

        /// <summary>
        /// Runs sql on database and returns its rows; with nested each row holds its columns under
        /// the member name, so a caller reads row.name.column. SQL NULL comes back as null.
        /// </summary>
        internal static IEnumerable<dynamic> QuerySql(string name, string database, string sql, bool nested)
        {
            var rows = new List<dynamic>();
            // Overriding Database lets one base connection string reach any database on the same
            // server.
            var builder = new NpgsqlConnectionStringBuilder(_connection_string) { Database = database };

            using (var conn = new NpgsqlConnection(builder.ConnectionString))
            {
                conn.Open();
                using (var reader = new NpgsqlCommand(sql, conn).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        IDictionary<string, object> columns = new ExpandoObject();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // Assigning by name means a repeated column name keeps only its last
                            // value.
                            columns[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        }
                        IDictionary<string, object> row = new ExpandoObject();
                        row[name] = columns;
                        // With name "sockets" and a column sum, nested gives {sockets:{sum:6}} and
                        // otherwise {sum:6}.
                        rows.Add(nested ? row : columns);
                    }
                }
            }
            // Rows are read fully before the connection closes, so the caller can enumerate them
            // afterwards.
            return rows;
        }

        internal static void DebugConsole(IResponse response, object document, string method)
        {
            // Prints the local time, the failing method's name and the response's debug text, then
            // the document as JSON.
            Console.WriteLine("[*][ " + DateTime.Now.ToString() + " ] " + method + " failed: " + response.DebugInformation);
            Console.WriteLine("[*][ " + DateTime.Now.ToString() + " ] Document: " + JsonConvert.SerializeObject(document));
        }
    }
}
