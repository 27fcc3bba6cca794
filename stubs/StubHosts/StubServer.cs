/*
 * Answer runs on thread-pool threads, so overrides may be called concurrently; Dispose closes the
 * listener, which ends the listening loop.
 */
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;

namespace StubHosts
{
    // The HTTP part of the stand-ins: listens on localhost only and hands each request to Answer, whose XML it sends
    // back, one connection a request; what Answer throws is answered with status 400.
    public abstract class StubServer : IDisposable
    {
        private HttpListener _listener;

        protected StubServer(int iPort)
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add(string.Format("http://localhost:{0}/", iPort));
            _listener.Start();
            new Thread(listen) { IsBackground = true }.Start();
        }

        protected abstract string Answer(HttpListenerRequest request, string sBody);

        public void Dispose()
        {
            _listener.Close();
        }

        private void listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => handle(context));
            }
        }

        private void handle(HttpListenerContext context)
        {
            string sAnswer;
            try
            {
                using (StreamReader reader = new StreamReader(context.Request.InputStream))
                {
                    sAnswer = Answer(context.Request, reader.ReadToEnd());
                }
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 400;
                sAnswer = "<error>" + SecurityElement.Escape(ex.Message) + "</error>";
            }

            byte[] arrAnswer = Encoding.UTF8.GetBytes(sAnswer);
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.KeepAlive = false;
            try
            {
                context.Response.OutputStream.Write(arrAnswer, 0, arrAnswer.Length);
                context.Response.Close();
            }
            catch (HttpListenerException)
            {
                // The client went away: nothing is left to answer.
            }
        }
    }
}
