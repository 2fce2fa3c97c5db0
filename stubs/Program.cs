// Starts on loopback the two servers that Service1 talks to, which can't be had here:
// the SYF replacement (SyfServer, its queue read from a JSON file) and the Simphony EGateway stand-in (SimphonyServer).
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace Stubs
{
    public static class Program
    {
        static void Main(string[] args)
        {
            Serve("http://127.0.0.1:8090/", new SyfServer(SyfServer.Parse(File.ReadAllText(args[0]))).Handle);
            Serve("http://127.0.0.1:8091/", new SimphonyServer().Handle);
            Console.WriteLine("SYF on http://127.0.0.1:8090/, Simphony EGateway on http://127.0.0.1:8091/");
            Thread.Sleep(Timeout.Infinite);
        }

        // Answers each POST with handle(SOAPAction header, body); an exception gives HTTP 500 with its message.
        public static void Serve(string prefix, Func<string, string, string> handle)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    string answer;
                    try
                    {
                        using (StreamReader reader = new StreamReader(context.Request.InputStream))
                        {
                            answer = handle(context.Request.Headers["SOAPAction"], reader.ReadToEnd());
                        }
                    }
                    catch (Exception e)
                    {
                        context.Response.StatusCode = 500;
                        answer = e.Message;
                    }
                    using (StreamWriter writer = new StreamWriter(context.Response.OutputStream))
                    {
                        writer.Write(answer);
                    }
                }
            }) { IsBackground = true }.Start();
        }
    }
}
