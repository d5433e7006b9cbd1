using System.Net;
using System.Threading;
using Xunit;

namespace XL5Dash.Tests
{
    public class CookieWebClientTests
    {
        // A local server that sets a cookie on the first request and echoes the cookies it is sent
        private static string Serve(HttpListener listener)
        {
            HttpListenerContext context = listener.GetContext();
            string cookies = context.Request.Headers["Cookie"] ?? "";
            if (cookies == "")
            {
                context.Response.Headers.Add("Set-Cookie", "session=abc; Path=/");
            }
            byte[] body = System.Text.Encoding.UTF8.GetBytes(cookies);
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
            return cookies;
        }

        private static string[] Requests(params WebClient[] clients)
        {
            string[] answers = new string[clients.Length];
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:8931/");
                listener.Start();
                // GetContext blocks until a request arrives, so serving runs on its own thread
                // while this one makes the blocking DownloadString calls; it serves exactly one
                // request per client.
                Thread server = new Thread(() => { for (int i = 0; i < clients.Length; i++) Serve(listener); });
                server.Start();
                for (int i = 0; i < clients.Length; i++)
                {
                    // Clearing the proxy sends the loopback request straight to the listener
                    // rather than through any system proxy.
                    clients[i].Proxy = null;
                    answers[i] = clients[i].DownloadString("http://127.0.0.1:8931/");
                }
                // Waiting here lets the last response finish before the listener is disposed.
                server.Join();
            }
            return answers;
        }

        [Fact]
        public void CookieIsSentBack()
        {
            CookieWebClient client = new CookieWebClient();

            Assert.Equal(new[] { "", "session=abc" }, Requests(client, client));
        }

        [Fact]
        public void ClientsOnOneContainerShareIt()
        {
            CookieContainer cookies = new CookieContainer();

            // The second client has never received Set-Cookie itself, so it can only send the
            // cookie through the shared container.
            Assert.Equal(new[] { "", "session=abc" }, Requests(new CookieWebClient(cookies), new CookieWebClient(cookies)));
        }
    }
}
