// Host of the RetailService web service stand-in: xsp4 does not start on this Mono, so this
// program runs ASP.NET in-process (ApplicationHost) for the site around its bin/ folder and feeds
// it the requests of an HttpListener on SERVICE_HOST:SERVICE_PORT (127.0.0.1:8081).
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace Retail.WebService
{
    public static class Host
    {
        public static void Main()
        {
            string prefix = string.Format("http://{0}:{1}/",
                Environment.GetEnvironmentVariable("SERVICE_HOST") ?? "127.0.0.1",
                Environment.GetEnvironmentVariable("SERVICE_PORT") ?? "8081");
            string site = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'));
            Worker worker = (Worker)ApplicationHost.CreateApplicationHost(typeof(Worker), "/", site);

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("RetailService stand-in at {0}RetailService.asmx, time zone {1}", prefix, TimeZoneInfo.Local.Id);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(worker, context));
            }
        }

        private static void Serve(Worker worker, HttpListenerContext context)
        {
            try
            {
                byte[] body;
                using (MemoryStream input = new MemoryStream())
                {
                    context.Request.InputStream.CopyTo(input);
                    body = input.ToArray();
                }
                string contentType;
                byte[] response;
                context.Response.StatusCode = worker.Process(context.Request.Url.AbsolutePath.TrimStart('/'), context.Request.Url.Query.TrimStart('?'),
                    context.Request.HttpMethod, body, context.Request.ContentType, context.Request.Headers["SOAPAction"], out contentType, out response);
                context.Response.ContentType = contentType;
                context.Response.OutputStream.Write(response, 0, response.Length);
            }
            catch (Exception error)
            {
                Console.Error.WriteLine(error);
                // A client that went away has its headers sent already, and nothing to answer.
                try { context.Response.StatusCode = 500; } catch (InvalidOperationException) { }
            }
            finally
            {
                context.Response.Close();
            }
        }
    }

    /// <summary>
    /// Lives in the ASP.NET application domain and runs one request there.
    /// </summary>
    public class Worker : MarshalByRefObject
    {
        public override object InitializeLifetimeService() { return null; }

        public int Process(string page, string query, string verb, byte[] body, string contentType, string soapAction, out string responseContentType, out byte[] response)
        {
            Request request = new Request(page, query, verb, body, contentType, soapAction);
            HttpRuntime.ProcessRequest(request);
            request.Done.WaitOne();
            responseContentType = request.ResponseContentType;
            response = request.Response.ToArray();
            return request.Status;
        }
    }

    /// <summary>
    /// A request with its body preloaded, and its response kept in memory.
    /// </summary>
    public class Request : SimpleWorkerRequest
    {
        private readonly string m_Verb, m_ContentType, m_SoapAction;
        private readonly byte[] m_Body;

        public readonly MemoryStream Response = new MemoryStream();
        public readonly ManualResetEvent Done = new ManualResetEvent(false);
        public int Status = 200;
        public string ResponseContentType = "text/html";

        public Request(string page, string query, string verb, byte[] body, string contentType, string soapAction)
            : base(page, query, TextWriter.Null)
        {
            m_Verb = verb;
            m_Body = body;
            m_ContentType = contentType;
            m_SoapAction = soapAction;
        }

        /// <summary>
        /// SimpleWorkerRequest itself reports each request as a GET with no body. These overrides
        /// pass on the listener's verb and the whole preloaded body, so SOAP POSTs reach the
        /// service.
        /// </summary>
        public override string GetHttpVerbName() { return m_Verb; }
        public override byte[] GetPreloadedEntityBody() { return m_Body; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }

        public override string GetKnownRequestHeader(int index)
        {
            if (index == HeaderContentType) return m_ContentType;
            if (index == HeaderContentLength) return m_Body.Length.ToString();
            return base.GetKnownRequestHeader(index);
        }

        public override string GetUnknownRequestHeader(string name)
        {
            return string.Equals(name, "SOAPAction", StringComparison.OrdinalIgnoreCase) ? m_SoapAction : base.GetUnknownRequestHeader(name);
        }

        public override string[][] GetUnknownRequestHeaders()
        {
            return m_SoapAction == null ? new string[0][] : new[] { new[] { "SOAPAction", m_SoapAction } };
        }

        /// <summary>
        /// The status description is dropped, and only the code goes back through the listener.
        /// </summary>
        public override void SendStatus(int statusCode, string statusDescription) { Status = statusCode; }

        /// <summary>
        /// Only Content-Type is kept. Every other response header ASP.NET sends, such as cookies or
        /// cache headers, is dropped here and never reaches the client, unlike a full web server,
        /// which passes them on.
        /// </summary>
        public override void SendKnownResponseHeader(int index, string value)
        {
            if (index == HeaderContentType) ResponseContentType = value;
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            if (string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase)) ResponseContentType = value;
        }

        public override void SendResponseFromMemory(byte[] data, int length) { Response.Write(data, 0, length); }

        public override void EndOfRequest() { Done.Set(); }
    }
}
