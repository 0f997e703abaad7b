/*
 * Checks WildEngine directly on a plain-text score-and-text file, with no encoding step. The cases
 * cover prefix and infix queries, the two optional integer arguments, a query without the marker
 * and a missing file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AutoSuggestEngine;
using Xunit;

namespace AutoSuggestEngine.Tests
{
    public class WildEngineTests
    {
        static readonly string Marker = Convert.ToChar(26).ToString();

        static List<string> Texts(List<AutoMatch> matches)
        {
            // Puts the score before the text so the assertions check both.
            return matches.ConvertAll(delegate(AutoMatch m) { return m.Score + " " + m.Text; });
        }

        [Fact]
        public void QueriesAWildDictionary()
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, new string[] { "3\tpizza buffet", "9\tnew york deli", "7\tpizza delivery", "5\tpizza" });
            WildEngine engine = new WildEngine();
            Assert.True(engine.Initialize(path));

            // Highest scores come first, and the limit of two drops 'pizza buffet' with score 3.
            Assert.Equal(new[] { "7 pizza delivery", "5 pizza" }, Texts(engine.GetMatches("pizza" + Marker, 2)));
            Assert.Equal(new[] { "9 new york deli" }, Texts(engine.GetMatches(Marker + "york" + Marker, 5)));
            // With -1 and 6 the result drops 'pizza delivery'; with 4 and -1 on the next line it
            // drops 'pizza buffet' instead.
            Assert.Equal(new[] { "5 pizza", "3 pizza buffet" }, Texts(engine.GetMatches("piz" + Marker, 5, -1, 6)));
            Assert.Equal(new[] { "7 pizza delivery", "5 pizza" }, Texts(engine.GetMatches("piz" + Marker, 5, 4, -1)));
            // Without the marker the result is empty, whereas HashEngine throws.
            Assert.Empty(engine.GetMatches("piz", 5));
            engine.UnInitialize();

            Assert.False(new WildEngine().Initialize(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())));
        }
    }
}
