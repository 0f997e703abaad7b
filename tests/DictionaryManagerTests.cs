/*
 * Exercises the dictionary manager end to end through one shared fixture. The fixture builds
 * encoded .hash dictionaries, plain .wild dictionaries and a contacts file, then starts the
 * manager, and every test queries or changes that same manager. Because the fixture is shared,
 * tests that unload, clear or close a dictionary load it again before they finish, so later tests
 * see the same data. Saved output is checked by reopening a .hash file with a separate HashEngine
 * through ReadBack.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AutoSuggestEngine;
using Xunit;

namespace AutoSuggestEngine.Tests
{
    /// <summary>
    /// Writes d0–d6 into the WILDdata folder and contacts.txt beside the tests, then starts the
    /// one manager of the process with an interleave strategy.
    /// </summary>
    public class ManagerFixture
    {
        public DictionaryStrategyInterleave Strategy;
        public DictionaryManager Manager;

        public ManagerFixture()
        {
            string folder = DictionaryManager.GetAppFolder();
            Directory.CreateDirectory(folder);
            // Each line is a score, a tab and the entry text. The d0 to d2 and d6 files are
            // encoded to .hash form, while d4 and d5 stay plain text for the Wild engine.
            HashEngineTests.EncodeFile(folder + "d0.hash", "8\tnew york pizza", "6\tpharmacy");
            HashEngineTests.EncodeFile(folder + "d1.hash", "5\tpizza palace");
            HashEngineTests.EncodeFile(folder + "d2.hash", "4\tbakery", "3\tbank");
            // d3 starts empty; the contacts written below end up in it, as the '03' results in the
            // first test show.
            HashEngineTests.EncodeFile(folder + "d3.hash");
            File.WriteAllLines(folder + "d4.wild", new string[] { "9\tnew york deli" });
            File.WriteAllLines(folder + "d5.wild", new string[] { "6\tnew york times" });
            HashEngineTests.EncodeFile(folder + "d6.hash", "9\tnew york hotels", "8\tnew york weather", "7\tnew york bagels");
            // The first contact has an empty middle field, and the first test expects 'john smith'
            // with a single space. So the empty name adds nothing, and names come back lower case.
            File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "contacts.txt"), new string[] { "John\t\tSmith", "Mary\tAnn\tJones" });

            Strategy = new DictionaryStrategyInterleave(new string[] { "Restaurants" });
            Strategy.History = new List<string>(new string[] { "Coffee Shop" });
            // The manager is created only after every file above exists, since it loads them when
            // it starts.
            Manager = DictionaryManager.GetInstance(Strategy);
        }
    }

    /// <summary>
    /// Binds ManagerFixture to the 'Manager' collection, so xUnit creates it once and hands the
    /// same instance to every test class in that collection.
    /// </summary>
    [CollectionDefinition("Manager")]
    public class ManagerCollection : ICollectionFixture<ManagerFixture>
    {
    }

    [Collection("Manager")]
    public class DictionaryManagerTests
    {
        private DictionaryStrategyInterleave strategy;
        private DictionaryManager manager;

        public DictionaryManagerTests(ManagerFixture fixture)
        {
            strategy = fixture.Strategy;
            manager = fixture.Manager;
        }

        /// <summary>
        /// Opens the saved file with a fresh engine rather than asking the manager, so the check
        /// sees what was written to disk. The marker after the prefix is required for a prefix
        /// query, and at most five matches come back.
        /// </summary>
        static List<AutoMatch> ReadBack(string fileName, string prefix)
        {
            HashEngine engine = new HashEngine();
            Assert.True(engine.Initialize(DictionaryManager.GetAppFolder() + fileName));
            return engine.GetMatches(prefix + Convert.ToChar(26), 5);
        }

        [Fact]
        public void StartFeedsContactsCategoriesAndHistory()
        {
            // Results prefixed '03' come from dictionary 3, which is filled from contacts.txt;
            // 'smi' finds 'john smith' by its last word.
            Assert.Equal(new[] { "03john smith" }, manager.GetMatches("smi", 3, 2, false, true, true, true));
            Assert.Equal(new[] { "03mary ann jones" }, manager.GetMatches("mary", 3, 2, false, true, true, true));
            // The category list given to the strategy lands in dictionary 0 and the history in
            // dictionary 1, both lower-cased.
            Assert.Equal(new[] { "00restaurants" }, manager.GetMatches("rest", 0, 5, false, false, true, true));
            Assert.Equal(new[] { "01coffee shop" }, manager.GetMatches("cof", 1, 2, false, false, true, true));
        }

        [Fact]
        public void GetMatchesFormatsDirectAndBackoffResults()
        {
            // The last two flags control the prefix: the dictionary digit is dropped when the
            // second-to-last flag is false, and the direct/back-off digit when the last flag is
            // false. The direct match gets 0, while 1 marks the shorter back-off entry 'new york',
            // which this call produces with its fourth argument true.
            Assert.Equal(new[] { "00new york pizza", "10new york" }, manager.GetMatches("new yo", 0, 5, true, false, true, true));
            Assert.Equal(new[] { "0new york pizza", "1new york" }, manager.GetMatches("new yo", 0, 5, true, false, false, true));
            Assert.Equal(new[] { "new york pizza", "new york" }, manager.GetMatches("new yo", 0, 5, true, false, false, false));
        }

        [Fact]
        public void StrategyMergesByPriority()
        {
            // Results and back-offs persist in the shared strategy between calls, so both are
            // reset before querying.
            strategy.ResetResults();
            strategy.ResetBackoffs();
            manager.GetMatchesWithStrategy("new yo");
            // The order follows dictionary priority, not score: d4's 'new york deli' with score 9
            // comes after d6's 'new york weather' with score 8. Only two of d6's three matches
            // appear, and the back-off entry sits last.
            Assert.Equal(new[] { "00new york pizza", "06new york hotels", "06new york weather", "04new york deli", "05new york times", "15new york" }, strategy.GetSortedPrioritizedEntries(10));
            // A smaller limit keeps the head of the same order.
            Assert.Equal(new[] { "00new york pizza", "06new york hotels", "06new york weather" }, strategy.GetSortedPrioritizedEntries(3));

            // Unloading d4 removes only its entry and leaves the others in the same order.
            manager.UnloadDictionary(4);
            strategy.ResetResults();
            strategy.ResetBackoffs();
            manager.GetMatchesWithStrategy("new yo");
            Assert.Equal(new[] { "00new york pizza", "06new york hotels", "06new york weather", "05new york times", "15new york" }, strategy.GetSortedPrioritizedEntries(10));
            // Restores d4 for the other tests that share the manager.
            manager.ReloadDictionary(4);
        }

        [Fact]
        public void AddToDictionaryPutsEntryAtFront()
        {
            // Dictionary 0 already holds 'pharmacy' with score 6, yet the added entry is expected
            // first for 'pha'.
            manager.AddToDictionary("pharmacy 24h", 0, 1);
            Assert.Equal(new[] { "pharmacy 24h", "pharmacy" }, manager.GetMatches("pha", 0, 5, false, false, false, false));
            // Dictionary 4 was loaded from a .wild file, so adding to it throws with this exact
            // message.
            Exception e = Assert.Throws<Exception>(delegate { manager.AddToDictionary("new york", 4, 0); });
            Assert.Equal("Cannot add entries to Wild formatted dictionaries", e.Message);
        }

        [Fact]
        public void UnloadLoadAndReload()
        {
            manager.UnloadDictionary(5);
            Assert.Empty(manager.GetMatches("new yo", 5, 5, false, false, true, true));
            // Adding to an unloaded dictionary does not throw, and the entry is not kept: after
            // loading d5.wild, only the file's 'new york times' matches.
            manager.AddToDictionary("new york", 5, 0);
            manager.LoadDictionary(5, "d5.wild");
            Assert.Equal(new[] { "05new york times" }, manager.GetMatches("new yo", 5, 5, false, false, true, true));
            manager.UnloadDictionary(5);
            // After an unload, ReloadDictionary brings back the same file and gives the same
            // result as the explicit load above.
            manager.ReloadDictionary(5);
            Assert.Equal(new[] { "05new york times" }, manager.GetMatches("new yo", 5, 5, false, false, true, true));
        }

        [Fact]
        public void ClearHashDictionaryModes()
        {
            string path = DictionaryManager.GetAppFolder() + "d2.hash";
            // The file bytes are captured to prove that DontSave leaves the disk copy untouched.
            byte[] before = File.ReadAllBytes(path);
            manager.ClearHashDictionary(2, DictionaryManager.ClearMode.DontSave);
            Assert.Empty(manager.GetMatches("ba", 2, 3, false, false, true, true));
            Assert.Equal(before, File.ReadAllBytes(path));

            // Each mode starts by reloading d2 from disk, so the clear has 'bakery' and 'bank' to
            // remove.
            manager.ReloadDictionary(2);
            manager.ClearHashDictionary(2, DictionaryManager.ClearMode.SaveBeforeClear);
            Assert.Empty(manager.GetMatches("ba", 2, 3, false, false, true, true));
            // SaveBeforeClear writes the file first, so both 'ba' entries survive on disk while
            // the loaded copy is empty.
            Assert.Equal(2, ReadBack("d2.hash", "ba").Count);

            manager.ReloadDictionary(2);
            manager.ClearHashDictionary(2, DictionaryManager.ClearMode.SaveAfterClear);
            Assert.Empty(manager.GetMatches("ba", 2, 3, false, false, true, true));
            // SaveAfterClear writes the emptied dictionary, leaving no entries in d2.hash for the
            // rest of the run.
            Assert.Empty(ReadBack("d2.hash", "ba"));

            // On the .wild dictionary 4 this mode neither throws nor removes anything.
            manager.ClearHashDictionary(4, DictionaryManager.ClearMode.SaveAfterClear);
            Assert.Equal(new[] { "04new york deli" }, manager.GetMatches("new yo", 4, 3, false, false, true, true));
        }

        [Fact]
        public void CloseSavesPersistableDictionaries()
        {
            // The same entry goes to d1 and d6, the two dictionaries that Close is expected to
            // save.
            manager.AddToDictionary("zebra crossing", 1, 3);
            manager.AddToDictionary("zebra crossing", 6, 3);
            manager.Close();
            // Each file is reopened from disk to confirm that Close wrote the entry.
            Assert.Equal("zebra crossing", ReadBack("d1.hash", "zeb")[0].Text);
            Assert.Equal("zebra crossing", ReadBack("d6.hash", "zeb")[0].Text);
            // With d1 not loaded (missing or read-only at start), d6 is still saved.
            manager.UnloadDictionary(1);
            manager.AddToDictionary("zoo", 6, 3);
            manager.Close();
            Assert.Equal("zoo", ReadBack("d6.hash", "zoo")[0].Text);
            // Loads d1 again so it is back in memory for the later tests.
            manager.ReloadDictionary(1);
            // Close released the .wild engines: load them again for the other tests.
            manager.ReloadDictionary(4);
            manager.ReloadDictionary(5);
        }
    }
}
