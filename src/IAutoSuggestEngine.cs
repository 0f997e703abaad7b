/*
 * Contract for an engine that is initialized from a file and returns scored matches.
 */
using System.Collections.Generic;

namespace AutoSuggestEngine
{
    public interface IAutoSuggestEngine
    {
        bool Initialize(string filepath);

        List<AutoMatch> GetMatches(string query, uint numMatches);
    }
}
