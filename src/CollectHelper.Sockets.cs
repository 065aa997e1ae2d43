/*
 * Compares the socket count a license grants with the sockets summed over VMware hosts, and
 * indexes both counts plus their difference as one document per asset tag. It relies on the shared
 * client, tag and timestamp being set beforehand.
 */
using System;
using System.Linq;
using Nest;
using Npgsql;
using System.Security.Cryptography;

namespace elkcollect.Helper
{
    public static partial class CollectHelper
    {
        internal static void IndexSockets(string feature_string)
        {
            dynamic dynamic_Document = new System.Dynamic.ExpandoObject();
            dynamic_Document.asset_tag = asset_tag;
            dynamic_Document.timestamp = _date;

            var feature_split = feature_string.Split(',');

            // Entries are not trimmed and the match is case-sensitive, so " SOC=8" is missed; with
            // no match nothing is indexed.
            var soc = feature_split.FirstOrDefault(x => x.StartsWith("SOC="));

            if (soc == null) return;

            // Takes the text after the first '=': "SOC=8" gives "8".
            var soc_value = soc.Substring(soc.IndexOf('=') + 1);

            try
            {
                // Postgres names the sum column "sum", so the value is read as row.sockets.sum; a
                // failed query or a missing row lands in the catch and becomes -1.
                dynamic vadp_result = QuerySql("sockets", "bpdb", "select sum(num_cpu_sockets) from bp.vmware_esx_servers", true).FirstOrDefault();
                dynamic_Document.vmware_sockets = vadp_result.sockets.sum;
            }
            catch
            {
                dynamic_Document.vmware_sockets = -1;
            }
            try
            {
                // Empty, non-numeric or out-of-range text makes Parse throw, which turns into -1.
                dynamic_Document.license_sockets = int.Parse(soc_value);
            }
            catch
            {
                dynamic_Document.license_sockets = -1;
            }

            // When either side is -1 the difference is not meaningful, so free_sockets is left null.
            dynamic_Document.free_sockets = dynamic_Document.license_sockets == -1 || dynamic_Document.vmware_sockets == -1 ? null : dynamic_Document.license_sockets - dynamic_Document.vmware_sockets;

            // Using the asset tag as Id makes each run overwrite that asset's previous document.
            var response = _elk.Index<object>((object)dynamic_Document, i => i
                .Index("ueb-sockets")
                    .Id(asset_tag));

            if (!response.IsValid){

               DebugConsole(response, dynamic_Document, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
        }
    }
}
