// Stand-in for the vendor's licence server (LabelSetup.BackofficeLink and LicenseLink): it always refuses.
// A renewal request gets "0", which the suite reads as no new licence; no key file is ever handed out.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

public static class LicenseServer
{
    public static HttpListener Start(string prefix, Action<string> onRequest)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                using (var reader = new StreamReader(context.Request.InputStream))
                    onRequest(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + reader.ReadToEnd());
                var refusal = Encoding.UTF8.GetBytes("0");
                context.Response.StatusCode = context.Request.HttpMethod == "POST" ? 200 : 403;
                context.Response.OutputStream.Write(refusal, 0, refusal.Length);
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
        return listener;
    }

    static void Main(string[] args)
    {
        var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8731/";
        Start(prefix, Console.WriteLine);
        Console.WriteLine("refusing licence requests on " + prefix);
        Thread.Sleep(Timeout.Infinite);
    }
}
