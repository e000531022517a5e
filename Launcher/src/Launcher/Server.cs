/*
 * Listens on localhost port 12040 and turns each request into an OnRequest event carrying its
 * HttpListenerContext. Every request gets an empty 200 text/plain reply, closed before the event
 * fires, so handlers can read the request but not answer it. Stop sets a flag and stops the
 * listener, which ends the loop.
 */
using System;
using System.Net;

namespace Launcher
{
    public class OnRequestEventArgs : EventArgs
    {
        public HttpListenerContext Context {get; set;}
    }

    public class Server
    {
        private HttpListener _httpListener;
        public event EventHandler<OnRequestEventArgs> OnRequest;
        private bool _stop = false;

        public Server()
        {
            _httpListener = new HttpListener();
            _httpListener.Prefixes.Add("http://localhost:12040/");
        }
        public void Stop()
        {
            _stop = true;
            _httpListener.Stop();
        }

        /// <summary>
        /// Returns to the caller at the first await while the loop continues asynchronously. A
        /// start failure is logged and ends the method. Error code 995 ends the loop; other
        /// listener errors leave context null and the loop waits again.
        /// </summary>
        public async void ListenAsync()
        {
            try
            {
                _httpListener.Start();
            }
            catch(Exception ex)
            {
                velneRex.Logger.Error($"Error starting HTTP server: {ex}");
                return;
            }

            while(!_stop)
            {
                HttpListenerContext context = null;
                try
                {
                    context = await _httpListener.GetContextAsync();
                }
                catch(HttpListenerException ex)
                {
                    if(ex.ErrorCode == 995)
                    {
                        break;
                    }
                }

                if( context == null)
                {
                    continue;
                }

                var response = context.Response;
                response.Headers.Add(HttpResponseHeader.CacheControl, "private, no-store");
                response.ContentType = "text/plain";
                response.StatusCode = (int)HttpStatusCode.OK;
                var buffer = System.Text.Encoding.UTF8.GetBytes("");
                response.ContentLength64 = buffer.Length;

                await response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
                response.OutputStream.Close();
                response.Close();

                var e = new OnRequestEventArgs()
                {
                    Context = context
                };
                OnRequest?.Invoke(this, e);

                context = null;
                response = null;
            }
        }
    }
}
