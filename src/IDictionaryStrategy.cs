/*
 * Defines the pluggable dictionary strategy, which loads dictionaries into a DictionaryManager and
 * adds entries under a byte dictionary id. It also exposes the filename for each id, the
 * persistable ids and two prefix flags, alongside a byte-backed SourceName enum.
 */
using System.Collections.Generic;

namespace AutoSuggestEngine
{
    public interface IDictionaryStrategy
    {
        void LoadDictionaries(DictionaryManager manager);
        void AddEntries(List<string> newEntries, byte dictionaryId);
        void UpdateVerticals();
        Dictionary<byte, string> DictionaryFilenames { get; }
        List<byte> PersistablDictionaryIds { get; }
        bool PrependBackoffIndicator { get; }
        bool PrependDictionaryId { get; }
    }

    public enum SourceName : byte
    {
        /// <summary>
        /// Vertical is pinned to 0 and the rest count up from it, so RecentWebSearch is 6, all
        /// within the byte range used for dictionary ids.
        /// </summary>
        Vertical = 0,
        RecentLocalSearch,
        BusinessCategory,
        Contacts,
        PopularBusiness,
        PopularWebQuery,
        RecentWebSearch
    }
}
