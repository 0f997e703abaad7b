/*
 * Tests HashEngine on small dictionaries that it encodes into temporary files. The cases cover
 * prefix and infix queries, the limit on matches, malformed input lines, a corrupt file and a
 * missing file. EncodeFile is also used by the manager fixture to build its .hash dictionaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AutoSuggestEngine;
using Xunit;

namespace AutoSuggestEngine.Tests
{
    public class HashEngineTests
    {
        /// <summary>
        /// Ends the text of a prefix query; placed on both sides, as in PrefixAndInfixQueries, it
        /// asks for the text anywhere in an entry.
        /// </summary>
        static readonly string Marker = Convert.ToChar(26).ToString();

        /// <summary>
        /// Writes the lines to a new file, encodes it in place and returns its path.
        /// </summary>
        internal static string EncodeFile(string path, params string[] lines)
        {
            File.WriteAllLines(path, lines);
            new HashEngine().Encode(path, null, 3, 5, 20);
            return path;
        }

        static HashEngine Load(params string[] lines)
        {
            HashEngine engine = new HashEngine();
            // GetTempFileName creates a new empty file, so each call gets its own dictionary.
            Assert.True(engine.Initialize(EncodeFile(Path.GetTempFileName(), lines)));
            return engine;
        }

        static List<string> Texts(List<AutoMatch> matches)
        {
            return matches.ConvertAll(delegate(AutoMatch m) { return m.Text; });
        }

        [Fact]
        public void PrefixAndInfixQueries()
        {
            HashEngine engine = Load("6\tpharmacy", "10\tpizza", "9\tpizza hut", "8\tnew york pizza", "12\tyork deli");

            Assert.Equal(new[] { "new york pizza" }, Texts(engine.GetMatches("new yo" + Marker, 5)));
            // With a limit of two, 'pizza hut' with score 9 is left out while 'pharmacy' with
            // score 6 is kept, so the cut is not by score alone.
            Assert.Equal(new[] { "pharmacy", "pizza" }, Texts(engine.GetMatches("p" + Marker, 2)));
            // Infix search finds 'york' at the start of one entry and inside another.
            Assert.Equal(new[] { "york deli", "new york pizza" }, Texts(engine.GetMatches(Marker + "york" + Marker, 5)));
        }

        [Fact]
        public void ErrorPaths()
        {
            // Each line must hold exactly one tab: a line with none and a line with two both make
            // Encode throw.
            Assert.Throws<Exception>(delegate { EncodeFile(Path.GetTempFileName(), "10 pizza"); });
            Assert.Throws<Exception>(delegate { EncodeFile(Path.GetTempFileName(), "10\tpizza\thut"); });

            HashEngine engine = Load("10\tpizza");
            Assert.Equal("Incorrect query format", Assert.Throws<Exception>(delegate { engine.GetMatches("piz", 5); }).Message);
            // A limit of five is accepted, as in PrefixAndInfixQueries, while six throws.
            Assert.Equal("Too many matches requested", Assert.Throws<Exception>(delegate { engine.GetMatches("piz" + Marker, 6); }).Message);

            string corrupt = Path.GetTempFileName();
            // Writes three 32-bit integers, the middle one negative, which Initialize rejects as
            // corrupt.
            using (BinaryWriter writer = new BinaryWriter(File.Open(corrupt, FileMode.Create)))
            {
                writer.Write(3);
                writer.Write(-1);
                writer.Write(20);
            }
            Assert.StartsWith("Corrupt file", Assert.Throws<Exception>(delegate { new HashEngine().Initialize(corrupt); }).Message);

            // A missing file makes Initialize return false rather than throw.
            Assert.False(new HashEngine().Initialize(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())));
        }
    }
}
