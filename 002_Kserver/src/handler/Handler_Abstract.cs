/*
 * Base class for request handlers: each subclass implements handle, and the helpers here define
 * the wire format. A request body is LZ4-compressed and holds one string, read with
 * Util.read_String. write_Response sends status 200 with one LZ4-compressed string, built by the
 * job queue's serializer for OK results and by plain JSON serialization otherwise.
 */
namespace K_server.handler
{
    using System.IO;
    using System.Net;

    using Newtonsoft.Json;
    using LZ4;

    using common;

    abstract class Handler_Abstract {
        public abstract void handle(MyWebServer server, string cmd, string args, HttpListenerContext client);

        protected static    string  read_Json(HttpListenerContext client)
        {
            using (Stream inp = client.Request.InputStream) {
                // IsolateInnerStream leaves the request stream to be closed by the outer using.
                using (LZ4Stream lz4 = new LZ4Stream(inp, LZ4StreamMode.Decompress, LZ4StreamFlags.IsolateInnerStream, 1024 * 1024)) {
                    return Util.read_String(lz4);
                }
            }
        }

        protected void      write_Response(Response res, MyWebServer server, HttpListenerContext client)
        {
            client.Response.StatusCode = 200;
            client.Response.ContentType = "binary";
            using (Stream output = client.Response.OutputStream)
            using (LZ4Stream lz4 = new LZ4Stream(output, LZ4StreamMode.Compress, LZ4StreamFlags.IsolateInnerStream, 1024 * 1024)) {
                if (res.res_ == Response.OK) {
                    string  s = server.job_.serialize_Response(res);
                    Util.write_String(lz4, s);
                }
                else {
                    string  s = JsonConvert.SerializeObject(res);
                    Util.write_String(lz4, s);
                }
            }
        }

        protected static void Log(string s)
        {
            K_server.Instance.Log(s);
        }
    };
};
