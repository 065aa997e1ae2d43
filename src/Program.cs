/*
 * Command-line entry point that puts the Elasticsearch client, the PostgreSQL connection string,
 * the asset tag and the current time into CollectHelper's static fields, then indexes sockets and
 * then the last upgrade time.
 */
using System;
using Nest;
using elkcollect.Helper;

namespace elkcollect
{
    internal static class Program
    {
        internal static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("usage: elkcollect <elasticsearch-url> <postgresql-connection-string> <asset-tag> <feature-string>");
                // With fewer than four arguments, neither server is contacted and the exit code is
                // 1.
                return 1;
            }

            CollectHelper._elk = new ElasticClient(new ConnectionSettings(new Uri(args[0])));
            CollectHelper._connection_string = args[1];
            CollectHelper.asset_tag = args[2];
            CollectHelper._date = DateTime.Now;

            CollectHelper.IndexSockets(args[3]);
            CollectHelper.IndexLastUpgradeTime();
            return 0;
        }
    }
}
