using System;
using System.Collections.Generic;
using System.IO;
using AutoSuggestEngine;

namespace AutoSuggestExample
{
    /// <summary>
    /// Does the host's part: encodes the .hash dictionaries that are not there yet, prints the
    /// merged suggestions for each argument, then disposes the manager, which saves d1 and d6.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            string folder = DictionaryManager.GetAppFolder();
            foreach (string name in new string[] { "d0.hash", "d1.hash", "d2.hash", "d3.hash", "d6.hash" })
            {
                if (!File.Exists(folder + name))
                {
                    File.Copy(folder + Path.ChangeExtension(name, ".txt"), folder + name);
                    new HashEngine().Encode(folder + name, folder, 3, 5, 20);
                }
            }

            DictionaryStrategyInterleave strategy = new DictionaryStrategyInterleave(new string[] { "Restaurants", "Coffee Shops", "Gas Stations" });
            strategy.History = new List<string>(new string[] { "Pizza Delivery", "New York Bagels" });
            DictionaryManager manager = DictionaryManager.GetInstance(strategy);
            foreach (string query in args)
            {
                manager.GetMatchesWithStrategy(query);
                Console.WriteLine(query + ": " + string.Join(", ", strategy.GetSortedPrioritizedEntries(10).ToArray()));
                strategy.ResetResults();
                strategy.ResetBackoffs();
            }
            manager.Dispose();
        }
    }
}
