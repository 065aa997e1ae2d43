// Stand-in for an Elasticsearch server, which can't be had here. It answers only what NEST 7.17.5
// sends for elkcollect: the product check (GET /) and indexing a document (PUT /{index}/_doc/{id}),
// keeping the documents in memory by "index/id".
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace ElasticsearchStub
{
    public class Server
    {
        public readonly ConcurrentDictionary<string, string> Documents = new ConcurrentDictionary<string, string>();
        readonly ConcurrentDictionary<string, int> _versions = new ConcurrentDictionary<string, int>();

        public Server(string url)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(() => { while (true) Answer(listener.GetContext()); }) { IsBackground = true }.Start();
        }

        static void Main(string[] args)
        {
            new Server(args.Length > 0 ? args[0] : "http://127.0.0.1:9200/");
            Thread.Sleep(Timeout.Infinite);
        }

        void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var path = Uri.UnescapeDataString(request.Url.AbsolutePath).Trim('/').Split('/');
            var status = 404;
            // Every other request gets this 404, including searches, bulk requests and index
            // creation, which a real Elasticsearch server would answer.
            var body = "{\"error\":\"not supported by this stand-in\",\"status\":404}";

            if (request.HttpMethod == "GET" && path[0] == "")
            {
                status = 200;
                // The reply here is fixed, and it lacks the cluster_name and cluster_uuid fields
                // that a real server reports.
                body = "{\"name\":\"stand-in\",\"version\":{\"number\":\"7.17.5\",\"build_flavor\":\"default\"},\"tagline\":\"You Know, for Search\"}";
            }
            else if (request.HttpMethod == "PUT" && path.Length == 3 && path[1] == "_doc")
            {
                var key = path[0] + "/" + path[2];
                var document = new StreamReader(request.InputStream).ReadToEnd();
                var version = _versions.AddOrUpdate(key, 1, (k, v) => v + 1);
                Documents[key] = document;
                Console.WriteLine(key + " " + document);
                status = version == 1 ? 201 : 200;
                body = "{\"_index\":\"" + path[0] + "\",\"_id\":\"" + path[2] + "\",\"_version\":" + version
                    + ",\"result\":\"" + (version == 1 ? "created" : "updated")
                    + "\",\"_shards\":{\"total\":1,\"successful\":1,\"failed\":0},\"_seq_no\":" + (version - 1) + ",\"_primary_term\":1}";
            }

            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.AddHeader("X-Elastic-Product", "Elasticsearch");
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
