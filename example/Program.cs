using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using InventoryPlusPlugIn;

namespace OmnichannelSync.Example
{
    /// <summary>
    /// Starts the plug-in as its host does: composes it by MEF, passes it the host's stock events
    /// read from a JSON file, and opens the hub page when asked with --proc.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: OmnichannelSync.Example.exe EVENTS.json [--proc]");
                return 2;
            }
            using (var container = new CompositionContainer(new TypeCatalog(typeof(OmnichannelSyncPlugin))))
            {
                var plugin = container.GetExportedValue<IVisualPlugin>();
                Console.WriteLine($"{plugin.Name}: {string.Join(", ", plugin.Extention)}, permission {plugin.Permission}, icon {plugin.image?.Length ?? 0} bytes");

                var events = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(args[0]));
                foreach (var hostEvent in events)
                {
                    Console.WriteLine($"event: {hostEvent["Action"]}");
                    plugin.Func(hostEvent);
                    // The posts go out in the background; a pause lets one event's posts reach the service first.
                    Thread.Sleep(500);
                }
                if (args.Contains("--proc")) plugin.Proc();
                Thread.Sleep(1000);
            }
            return 0;
        }
    }
}
