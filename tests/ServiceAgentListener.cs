/*
 * Serves the plug-in's stock posts through one background thread. The listener starts before the
 * plug-in is composed, so the plug-in's first post finds it already listening. Each notify-delta
 * request has its parsed JSON body and key header queued in a BlockingCollection, and any other
 * path gets 404. Expect drains that queue; Dispose closes the listener, which ends the thread's
 * loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using InventoryPlusPlugIn;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OmnichannelSync.Tests
{
    /// <summary>
    /// Listens where the sync service would (port 9122), captures each stock notify-delta post with
    /// its key header, and holds the plug-in as the host composes it.
    /// </summary>
    public sealed class ServiceAgentListener : IDisposable
    {
        public sealed class Post
        {
            public JObject Body;
            public string Key;
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly BlockingCollection<Post> _posts = new BlockingCollection<Post>();
        private readonly CompositionContainer _container;

        public IVisualPlugin Plugin { get; }

        public ServiceAgentListener()
        {
            _listener.Prefixes.Add("http://localhost:9122/");
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
            _container = new CompositionContainer(new TypeCatalog(typeof(OmnichannelSyncPlugin)));
            Plugin = _container.GetExportedValue<IVisualPlugin>();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose has closed the listener, and the return then ends
                // this thread.
                try { context = _listener.GetContext(); } catch { return; }
                bool isNotify = context.Request.Url.AbsolutePath == "/api/v1/omnichannel/stock/notify-delta";
                if (isNotify)
                {
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        _posts.Add(new Post { Body = JObject.Parse(reader.ReadToEnd()), Key = context.Request.Headers[OmnichannelApiClient.HeaderName] });
                    }
                }
                // The body is read and queued before the response is closed, so a post is already
                // in the queue when its sender gets the 200.
                context.Response.StatusCode = isNotify ? 200 : 404;
                context.Response.Close();
            }
        }

        /// <summary>
        /// Waits for one post for each item id, then briefly for strays, and fails unless exactly
        /// those items were posted.
        /// </summary>
        public Dictionary<long, Post> Expect(params long[] itemIds)
        {
            var received = new List<Post>();
            // One 10-second deadline covers the waits for all expected posts together, not 10
            // seconds for each.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            // Math.Max keeps the timeout at 0 once the deadline has passed, because TryTake
            // rejects negative timeouts other than -1.
            while (received.Count < itemIds.Length && _posts.TryTake(out var post, Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds)))
            {
                received.Add(post);
            }
            // Each stray resets the 300 ms wait, so draining ends only after 300 ms with no post.
            while (_posts.TryTake(out var stray, 300))
            {
                received.Add(stray);
            }
            // Ids are compared after sorting. Two posts for one item make the lists differ and
            // fail the test here, before ToDictionary would throw on the duplicate key.
            Assert.Equal(itemIds.OrderBy(i => i), received.Select(p => (long)p.Body["itemId"]).OrderBy(i => i));
            return received.ToDictionary(p => (long)p.Body["itemId"]);
        }

        public void Dispose()
        {
            _container.Dispose();
            _listener.Close();
        }
    }
}
