/*
 * Reads the install log, keeps its last two upgrade BEGIN/END markers and turns their dates and
 * versions into one dynamic document, which is then indexed into "ueb-upgrades". Each parse step
 * has its own try block, so a malformed line only leaves that field unset or marked "exception -
 * ", and the run goes on. It also records the planner's approximate row count for
 * backups_hash_values.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Dynamic;
using System.Globalization;
using Nest;
using Newtonsoft.Json;
using Npgsql;
using System.Data;

namespace elkcollect.Helper
{
    public static partial class CollectHelper
    {
        internal static void IndexLastUpgradeTime()
        {

            Console.WriteLine("[*][ " + DateTime.Now.ToString() + " ] Indexing updrades times...");

            string arq = "/var/log/install-rr.log";

            if( System.Environment.OSVersion.Platform != PlatformID.Unix)
            {
                arq = @"c:\zenmerio\install-rr.log";
            }

            var lines = File.ReadLines(arq).Where(x => x.Contains("=== BEGIN upgrade") || x.Contains("=== END upgrade")).ToList();

            // With five marker lines this skips three and keeps the last two. With fewer than two,
            // the negative skip removes nothing. Nothing checks that the pair is one BEGIN
            // followed by one END.
            var res = lines.Skip(lines.Count() - 2).ToList();

            // Drops any prefix before the marker. IndexOf always finds "=== " here because the
            // filter above required it.
            res = res.Select(x => x.Substring(x.IndexOf("=== "))).ToList();

            dynamic data = new ExpandoObject();

            data.asset_tag = asset_tag;
            data.log_lines = String.Join("\n", res);

            string sdata;

            foreach (string item in res)
            {

                if (item.StartsWith("=== BEGIN"))
                {
                    try
                    {
                        sdata = item.Split(new string[] { " on " }, StringSplitOptions.None)[1];
                        // Double spaces are collapsed so that Split yields one token per field.
                        // The token at index 4 is then removed, leaving the five tokens the
                        // ParseExact format expects.
                        sdata = sdata.Replace("  ", " ");

                        var dpart = sdata.Split().ToList();
                        dpart.RemoveAt(4);
                        sdata = string.Join(" ", dpart.ToArray());

                        data.begin_date = DateTime.ParseExact(sdata, "ddd MMM d HH:mm:ss yyyy", CultureInfo.InvariantCulture);

                    }
                    catch
                    {

                    }
                    try
                    {
                        // The target version is the first word after " version ".
                        data.to_version = item.Split(new string[] { " version " }, StringSplitOptions.None)[1].Trim().Split()[0];
                    }
                    catch
                    {
                        data.to_version = "exception - " + item;
                    }
                }

                if (item.StartsWith("=== END"))
                {
                    try
                    {
                        sdata = item.Split(new string[] { " on " }, StringSplitOptions.None)[1];
                        sdata = sdata.Replace("  ", " ");

                        var dpart = sdata.Split().ToList();
                        dpart.RemoveAt(4);
                        sdata = string.Join(" ", dpart.ToArray());

                        data.end_date = DateTime.ParseExact(sdata, "ddd MMM d HH:mm:ss yyyy", CultureInfo.InvariantCulture);
                    }
                    catch
                    {

                    }
                    try
                    {

                        // An END line carries both versions: the one after " version " is the
                        // start and the one after " to " is the target. If either split fails,
                        // end_version holds the exception text instead.
                        data.begin_version = item.Split(new string[] { " version " }, StringSplitOptions.None)[1].Trim().Split()[0];

                        data.end_version = item.Split(new string[] { " to " }, StringSplitOptions.None)[1].Trim().Split()[0];

                    }
                    catch
                    {
                        data.end_version = "exception - " + item;
                    }
                }

            }

            try
            {
                // If either date was never set, reading the missing ExpandoObject member throws,
                // and elapsed_time_minutes is left out.
                data.elapsed_time_minutes = ((DateTime)data.end_date - (DateTime)data.begin_date).TotalMinutes;
            }
            catch { }

            try
            {
                Console.WriteLine("[*][ " + DateTime.Now.ToString() + " ] Indexing backups_hash_values count...");

                dynamic linha = QuerySql("reltuples", "bpdb", "SELECT reltuples AS approximate_row_count FROM pg_class WHERE relname = 'backups_hash_values'", true).FirstOrDefault();
                data.reltuples = linha.reltuples.approximate_row_count;

                Console.WriteLine("[*][ " + DateTime.Now.ToString() + " ] End Indexing backups_hash_values count...");
            }
            catch
            {
                // -1 marks that the count query failed or returned nothing.
                data.reltuples = -1;
            }

            data.timestamp = _date;

            // Keying by asset_tag keeps one document per asset, and each run overwrites it.
            var slog = _elk.Index((object)data, i => i
                            .Index("ueb-upgrades")
                            .Id(asset_tag)
                        );

            if (!slog.IsValid)
            {
                DebugConsole(slog, data, MethodBase.GetCurrentMethod().Name);
            }
        }
    }
}
