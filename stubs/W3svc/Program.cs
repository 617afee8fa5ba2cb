// Stand-in for IIS's web service (W3SVC and its w3wp.exe worker processes), which runs only on Windows.
// It reads applicationHost.config through the Microsoft.Web.Administration stand-in, starts the pools
// that have autoStart, and serves every http binding of every site on 127.0.0.1. A request goes to its
// application by the longest path and to that application's pool: 503 when the pool is not started,
// else 200 from the pool's worker process, counted on that worker's "Total HTTP Requests Served"
// counter. Its state is only the pools' runtime files, so ConfigureWarmup sees the pools it serves
// with. Enter, the end of its input or Ctrl+C stops it, and its pools then read as stopped.
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.Web.Administration;

namespace W3svc
{
    class Program
    {
        static void Main()
        {
            var mgr = new ServerManager();
            foreach (var pool in mgr.ApplicationPools.Where(p => p.AutoStart))
            {
                pool.Start();
                if (pool.StartMode == StartMode.AlwaysRunning)
                {
                    // its worker process starts at once
                    pool.Recycle();
                }
            }

            var listener = new HttpListener();
            foreach (var binding in mgr.Sites.SelectMany(s => s.Bindings).Where(b => b.Protocol == "http"))
            {
                listener.Prefixes.Add(String.Format("http://127.0.0.1:{0}/", binding.EndPoint.Port));
            }

            listener.Start();
            new Thread(() => Serve(listener, mgr)) { IsBackground = true }.Start();

            Console.CancelKeyPress += (sender, e) => StopPools(mgr);
            Console.WriteLine("Serving on {0}. Press Enter to stop.", String.Join(", ", listener.Prefixes));
            Console.ReadLine();
            StopPools(mgr);
        }

        private static void StopPools(ServerManager mgr)
        {
            foreach (var pool in mgr.ApplicationPools)
            {
                pool.Stop();
            }
        }

        private static void Serve(HttpListener listener, ServerManager mgr)
        {
            while (true)
            {
                var context = listener.GetContext();
                var path = context.Request.Url.AbsolutePath;
                // A site is picked by port alone here, while IIS also matches a binding's address
                // and host name.
                var site = mgr.Sites.First(s => s.Bindings.Any(b => b.EndPoint.Port == context.Request.Url.Port));
                var app = site.Applications
                    .Where(a => path.StartsWith(a.Path.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase) || String.Equals(path, a.Path, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(a => a.Path.Length)
                    .First();
                var pool = mgr.ApplicationPools.First(p => String.Equals(p.Name, app.ApplicationPoolName, StringComparison.OrdinalIgnoreCase));

                if (pool.State != ObjectState.Started)
                {
                    context.Response.StatusCode = 503;
                }
                else
                {
                    if (!pool.WorkerProcesses.Any())
                    {
                        // the pool's first request starts its worker process
                        pool.Recycle();
                    }

                    var instance = String.Format("{0}_{1}", pool.WorkerProcesses.First().ProcessId, pool.Name);
                    new PerformanceCounter("W3SVC_W3WP", "Total HTTP Requests Served", instance, false).Increment();
                }

                var body = Encoding.UTF8.GetBytes(String.Format("{0} {1}\n", context.Response.StatusCode, path));
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
