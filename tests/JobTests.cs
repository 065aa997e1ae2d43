/*
 * xUnit tests that run the collector against the in-memory Elasticsearch stub on a free loopback
 * port and a local PostgreSQL database named bpdb. Each test then reads back the JSON that was
 * indexed, from the stub's Documents, keyed by index and asset tag. The constructor runs before
 * every test: it points CollectHelper at the stub, gives it a fresh asset tag and empties the two
 * tables the collector reads. The tests write /var/log/install-rr.log themselves, so they need
 * write access there.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using elkcollect.Helper;
using Nest;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

namespace elkcollect.Tests
{
    // One class, so the tests that share CollectHelper's fields and the log file run one at a time.
    public class JobTests
    {
        const string Pg = "Host=127.0.0.1;Username=elk;Password=elk";
        /// <summary>
        /// The tests expect logins as this role to fail, which drives the -1 and null fallback
        /// values asserted below.
        /// </summary>
        const string NoRole = "Host=127.0.0.1;Username=nobody;Password=x";
        /// <summary>
        /// Begin and End are 42 minutes 30 seconds apart, which gives the 42.5 elapsed minutes
        /// asserted in UpgradeRules.
        /// </summary>
        const string Begin = "=== BEGIN upgrade to version 10.2.0 on Mon Dec  1 10:00:00 UTC 2025";
        const string End = "=== END upgrade from version 10.1.0 to 10.2.0 on Mon Dec  1 10:42:30 UTC 2025";
        static readonly string Url = FreeUrl();
        /// <summary>
        /// A single static server serves every test in the class, so documents from earlier tests
        /// stay in its dictionary.
        /// </summary>
        static readonly ElasticsearchStub.Server Elastic = new ElasticsearchStub.Server(Url);

        public JobTests()
        {
            CollectHelper._elk = new ElasticClient(new ConnectionSettings(new Uri(Url)));
            CollectHelper._connection_string = Pg;
            // A new Guid for each test means Doc finds only documents that this test indexed, even
            // though the server is shared.
            CollectHelper.asset_tag = Guid.NewGuid().ToString();
            Sql("truncate bp.vmware_esx_servers, bp.backups_hash_values");
        }

        static string FreeUrl()
        {
            // Port 0 lets the OS pick an unused port, and the port is released before returning so
            // that the stub can bind it. In UnreachableElasticsearchIsReported nothing binds it,
            // so connections to it fail.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        static void Sql(string sql)
        {
            using (var conn = new NpgsqlConnection(Pg + ";Database=bpdb"))
            {
                conn.Open();
                new NpgsqlCommand(sql, conn).ExecuteNonQuery();
            }
        }

        static JObject Doc(string index, string tag = null)
        {
            // The key matches the stub's "index/id" form; a document that was never indexed throws
            // KeyNotFoundException here.
            return JObject.Parse(Elastic.Documents[index + "/" + (tag ?? CollectHelper.asset_tag)]);
        }

        [Fact]
        public void MainIndexesSocketsAndUpgrade()
        {
            Sql("insert into bp.vmware_esx_servers values (2), (4)");
            File.WriteAllLines("/var/log/install-rr.log", new[] { Begin, End });

            Assert.Equal(0, Program.Main(new[] { Url, Pg, "A123", "MAXC=5,SOC=10" }));

            var sockets = Doc("ueb-sockets", "A123");
            // The expected values are the sum 2+4 of the inserted rows, the SOC value 10, and
            // their difference 10-6.
            Assert.Equal(new[] { 6, 10, 4 }, new[] { (int)sockets["vmware_sockets"], (int)sockets["license_sockets"], (int)sockets["free_sockets"] });
            var upgrade = Doc("ueb-upgrades", "A123");
            Assert.Equal(new DateTime(2025, 12, 1, 10, 0, 0), (DateTime)upgrade["begin_date"]);
            Assert.Equal(new DateTime(2025, 12, 1, 10, 42, 30), (DateTime)upgrade["end_date"]);
            Assert.Equal("10.2.0 10.1.0 10.2.0", upgrade["to_version"] + " " + upgrade["begin_version"] + " " + upgrade["end_version"]);
        }

        [Fact]
        public void SocketsRules()
        {
            Sql("insert into bp.vmware_esx_servers values (3)");
            // Only the first SOC value is expected to count, so the result is 8 and not 2 or 10.
            CollectHelper.IndexSockets("SOC=8,SOC=2");
            Assert.Equal(8, (int)Doc("ueb-sockets")["license_sockets"]);

            CollectHelper.IndexSockets("MAXC=5, SOC=4");
            Assert.Equal(5, (int)Doc("ueb-sockets")["free_sockets"]);

            // A SOC value that is not a number is expected to give -1 license sockets and no
            // free_sockets.
            CollectHelper.IndexSockets("SOC=ten");
            Assert.Equal(-1, (int)Doc("ueb-sockets")["license_sockets"]);
            Assert.Null((int?)Doc("ueb-sockets")["free_sockets"]);

            // A failed database login is expected to give -1 VMware sockets and no free_sockets.
            CollectHelper._connection_string = NoRole;
            CollectHelper.IndexSockets("SOC=8");
            Assert.Equal(-1, (int)Doc("ueb-sockets")["vmware_sockets"]);
            Assert.Null((int?)Doc("ueb-sockets")["free_sockets"]);
        }

        [Fact]
        public void UpgradeRules()
        {
            // The earlier 9.0.0 upgrade, the date prefixes and the unrelated line check that only
            // the last BEGIN/END pair is kept, with its prefix stripped.
            File.WriteAllLines("/var/log/install-rr.log", new[]
            {
                "=== BEGIN upgrade to version 9.0.0 on Sun Nov 30 09:00:00 UTC 2025",
                "=== END upgrade from version 8.0.0 to 9.0.0 on Sun Nov 30 09:10:00 UTC 2025",
                "2025-12-01 " + Begin, "other line", "2025-12-01 " + End
            });
            // Running analyze after the insert makes the 50 rows visible in the table statistics
            // that reltuples is checked against.
            Sql("insert into bp.backups_hash_values select generate_series(1, 50); analyze bp.backups_hash_values");
            CollectHelper.IndexLastUpgradeTime();

            var upgrade = Doc("ueb-upgrades");
            Assert.Equal(Begin + "\n" + End, (string)upgrade["log_lines"]);
            Assert.Equal("10.2.0 10.1.0 10.2.0", upgrade["to_version"] + " " + upgrade["begin_version"] + " " + upgrade["end_version"]);
            Assert.Equal(42.5, (double)upgrade["elapsed_time_minutes"]);
            Assert.Equal(50, (double)upgrade["reltuples"]);

            // Day 32 cannot be parsed and the "to" version is missing, so end_date and elapsed
            // time are expected to be null and end_version to hold the line.
            var badEnd = "=== END upgrade from version 10.1.0 on Mon Dec 32 10:42:30 UTC 2025";
            File.WriteAllLines("/var/log/install-rr.log", new[] { Begin, badEnd });
            CollectHelper._connection_string = NoRole;
            CollectHelper.IndexLastUpgradeTime();

            upgrade = Doc("ueb-upgrades");
            Assert.NotNull(upgrade["begin_date"]);
            Assert.Null(upgrade["end_date"]);
            Assert.Null(upgrade["elapsed_time_minutes"]);
            Assert.Equal("exception - " + badEnd, (string)upgrade["end_version"]);
            Assert.Equal(-1, (double)upgrade["reltuples"]);
        }

        [Fact]
        public void UnreachableElasticsearchIsReported()
        {
            // Nothing listens on this freshly freed port, so every request fails; the collector is
            // expected to print the failure rather than throw.
            CollectHelper._elk = new ElasticClient(new ConnectionSettings(new Uri(FreeUrl())));
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            CollectHelper.IndexSockets("SOC=10");
            Console.SetOut(console);

            Assert.Contains("IndexSockets failed: Invalid NEST response", output.ToString());
        }
    }
}
