// The example host: it does the host service's part and no more. It creates the plug-in, hands it
// each contract request read from standard input (one XML document a line) on a thread of its own,
// and prints the plug-in's intermediate and final responses.
using System;
using System.Collections.Generic;
using System.Threading;
using Evritra.Modern.ImController.PluginUtilities;
using ThinkKeyboardPlugin;

namespace ExampleHost
{
    internal static class Program
    {
        private static void Main()
        {
            IPlugin plugin = new PluginEntry();
            var requests = new List<Thread>();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                    continue;

                string request = line;
                var thread = new Thread(() =>
                {
                    string response = plugin.HandleAppRequest(request, intermediate =>
                    {
                        Console.WriteLine("intermediate: " + intermediate);
                        return true;
                    }, null);
                    Console.WriteLine("final: " + response);
                });
                thread.Start();
                requests.Add(thread);
            }

            requests.ForEach(thread => thread.Join());
        }
    }
}
