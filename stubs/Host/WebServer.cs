// Stand-in for the host program: its REST server, serving the IRESTMethod classes at /api/v1/<class name in lower case>.
using System.Net;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;

namespace Common.WebServer
{
    public interface IRESTMethodGET
    {
        void GET(string key, RequestInfo info);
    }

    public interface IRESTMethodPUT
    {
        void PUT(string key, RequestInfo info);
    }

    public class RequestInfo
    {
        private readonly HttpListenerContext m_context;

        public RequestInfo(HttpListenerContext context) { m_context = context; }

        public string GetRequestBody()
        {
            using var reader = new StreamReader(m_context.Request.InputStream, Encoding.UTF8);
            return reader.ReadToEnd();
        }

        private void Write(HttpStatusCode code, string reason, object item)
        {
            m_context.Response.StatusCode = (int)code;
            if (reason != null) m_context.Response.StatusDescription = reason;
            m_context.Response.ContentType = "application/json";
            var data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(item));
            m_context.Response.OutputStream.Write(data);
        }

        public void OutputOK(object item = null) => Write(HttpStatusCode.OK, null, item ?? new { Status = "OK" });

        public void ReportClientError(string message, HttpStatusCode code) => Write(code, null, new { Error = message });

        public void OutputError(object item, HttpStatusCode code, string reason) => Write(code, reason, item ?? new { Error = reason });
    }

    /// <summary>Serves the REST methods of the given assemblies on 127.0.0.1 until stopped.</summary>
    public class RestServer
    {
        private readonly HttpListener m_listener = new();
        private readonly Dictionary<string, Type> m_methods;

        public RestServer(int port, params Assembly[] assemblies)
        {
            m_methods = assemblies.SelectMany(a => a.GetExportedTypes())
                .Where(t => !t.IsAbstract && (typeof(IRESTMethodGET).IsAssignableFrom(t) || typeof(IRESTMethodPUT).IsAssignableFrom(t)))
                .ToDictionary(t => t.Name.ToLowerInvariant());
            m_listener.Prefixes.Add($"http://127.0.0.1:{port}/api/v1/");
        }

        public async Task RunAsync(CancellationToken token)
        {
            m_listener.Start();
            using var stop = token.Register(m_listener.Stop);
            while (!token.IsCancellationRequested)
            {
                HttpListenerContext context;
                try { context = await m_listener.GetContextAsync(); }
                catch (Exception) when (token.IsCancellationRequested) { break; }
                Serve(context);
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var info = new RequestInfo(context);
            var parts = context.Request.Url.AbsolutePath.Substring("/api/v1/".Length).Split('/', 2);
            try
            {
                var method = m_methods.TryGetValue(parts[0].ToLowerInvariant(), out var type) ? Activator.CreateInstance(type) : null;
                var key = parts.Length > 1 ? parts[1] : null;
                if (method is IRESTMethodGET get && context.Request.HttpMethod == "GET") get.GET(key, info);
                else if (method is IRESTMethodPUT put && context.Request.HttpMethod == "PUT") put.PUT(key, info);
                else info.ReportClientError("No such method", method == null ? HttpStatusCode.NotFound : HttpStatusCode.MethodNotAllowed);
            }
            catch (Exception ex)
            {
                info.OutputError(null, HttpStatusCode.InternalServerError, ex.Message);
            }
            context.Response.Close();
        }
    }
}

namespace HttpServer
{
    public class HttpInputItem
    {
        public string Value { get; set; }
    }

    /// <summary>The fields of a posted form; a missing field has a null value.</summary>
    public class HttpForm
    {
        private readonly Dictionary<string, string> m_values;

        public HttpForm(Dictionary<string, string> values) { m_values = values; }

        public HttpInputItem this[string name] => new HttpInputItem { Value = m_values.TryGetValue(name, out var v) ? v : null };
    }
}
