/*
 * Serves ranked text suggestions for a query from up to seven numbered dictionaries, with each
 * dictionary id held by its own engine. DictionaryManager is a process-wide singleton:
 * GetInstance(strategy) stores the strategy and lets it load .hash or .wild files from a data
 * folder beside the executing assembly. GetMatches wraps the normalized query in the char-26
 * marker and queries one engine, then tags each result with an indicator char and the id. When
 * results run short, it adds backoff results built by dropping leading query words. HashEngine
 * keeps in-memory prefix and infix tables that are built from a tab-separated file, written and
 * read in a binary layout, and updated in place. DictionaryStrategyInterleave gathers each id's
 * results by priority and merges them with backoff results into the final list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Reflection;
using Microsoft.WindowsMobile.PocketOutlook;

namespace AutoSuggestEngine
{
    /// <summary>
    /// A scored suggestion; CompareTo is reversed so that List.Sort puts the highest Score first.
    /// </summary>
    public struct AutoMatch : IComparable<AutoMatch> 
    {
        /// <summary>
        /// Comes from the first column of the encoded data file, or from entryCount when inserted
        /// at run time.
        /// </summary>
        public int Score;
        public string Text;

        public int CompareTo(AutoMatch am)
        {

            // Compares the argument's score to this one, so scores 3, 9, 5 sort to 9, 5, 3;
            // List.Sort is unstable, so entries with equal scores keep no guaranteed order.
            return am.Score.CompareTo(this.Score); 
        }
    }

    /// <summary>
    /// Manages a set of attached dictionaries and provides methods which implements the AutoSuggest API: <see cref="GetMatchesWithStrategy"/>, <see cref="Close"/>.
    /// </summary>
    public class DictionaryManager : IDisposable
    {
        /// <summary>
        /// Result type constant. Dictionary entries. Boosted at dictionary generation time. 
        /// </summary>
        public const char NonBackoffResult = '0';
        /// <summary>
        /// Result type constant. Backoff entries (computed at request time). 
        /// </summary>
        public const char BackoffResult = '1';

        /// <summary>
        /// Picks the save order in ClearHashDictionary; DontSave, like any unlisted value, falls to
        /// the branch that only clears memory.
        /// </summary>
        public enum ClearMode : int
        {
            SaveBeforeClear,
            SaveAfterClear,
            DontSave
        }

        #region private members

        /// <summary>
        /// Set once by whichever GetInstance overload runs first and never reset.
        /// </summary>
        static DictionaryManager instance;
        /// <summary>
        /// Assigned only when GetInstance(strategy) creates the instance. ReloadDictionary and
        /// ClearHashDictionary dereference it without a check, while GetMatchesWithStrategy and
        /// Close skip their strategy work when it is null.
        /// </summary>
        public static IDictionaryStrategy strategyInstance;


        /// <summary>
        /// Directory of the last file that loaded successfully, without a trailing separator;
        /// ClearHashDictionary and Close add one before the strategy's file name to build the save
        /// path.
        /// </summary>
        private string dictionaryPath; // dictionary directory
        
        // Dictionary ID -> engine
        private Dictionary<byte,IAutoSuggestEngine> autoSuggestEngines;

        /// <summary>
        /// Ids whose engine is a WildEngine; such ids are refused by ClearHashDictionary and
        /// AddToDictionary and are un-initialized in Close.
        /// </summary>
        private List<byte> listWildEngines = new List<byte>();
        /// <summary>
        /// AddToDictionary records each id it inserted into here, at most once per id.
        /// </summary>
        private List<byte> listUpdatedEngines = new List<byte>();

        /// <summary>
        /// Cached result of GetAppFolder, ending with a separator.
        /// </summary>
        private static string appFolder;
        #endregion

        #region public methods

        /// <summary>
        /// If this overload runs first, the singleton has no strategy, and a later call with a
        /// strategy returns the same instance without storing or loading anything.
        /// </summary>
        public static DictionaryManager GetInstance()
        {
            if (instance == null)
            {
                instance = new DictionaryManager();
            }
            return instance;
        }
        /// <summary>
        /// The strategy argument only takes effect on the call that creates the instance; later
        /// calls ignore it.
        /// </summary>
        public static DictionaryManager GetInstance(IDictionaryStrategy strategy)
        {
            if (instance == null)
            {
                instance = new DictionaryManager();
                strategyInstance = strategy;
                // Loading goes through LoadDictionary on the new instance and also seeds
                // dictionaries through AddToDictionary, so the instance must exist before this
                // call.
                strategy.LoadDictionaries(instance);
            }
            return instance;
        }

        private DictionaryManager()
        {
            autoSuggestEngines = new Dictionary<byte, IAutoSuggestEngine>();
        }

        /// <summary>
        /// Refreshes a dictionary.
        /// </summary>
        /// <param name="dictionaryId">The supplied dictionary ID.</param>
        public void ReloadDictionary(byte dictionaryId)
        {
            // The file name comes from the strategy's id map, so an id missing from that map
            // throws KeyNotFoundException; a failed reload follows LoadDictionary's rules for
            // keeping or dropping the old engine.
            LoadDictionary(dictionaryId, strategyInstance.DictionaryFilenames[dictionaryId]);
        }

        /// <summary>
        /// Computed on first use from the assembly location: for an assembly in folder X the result
        /// is X, then a separator, then "WILDdata", then a separator.
        /// </summary>
        public static string GetAppFolder()
        {
            if (string.IsNullOrEmpty(appFolder))
            {
                appFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar + "WILDdata" + Path.DirectorySeparatorChar;
            }
            return appFolder;
        }

        /// <summary>
        /// Unloads a dictionary.
        /// </summary>
        /// <param name="dictionaryId">The supplied dictionary ID.</param>
        public void UnloadDictionary(
             byte dictionaryId
            )
        {
            // After removal, GetMatches for the id returns an empty list, and Close neither saves
            // nor un-initializes it; an unknown id changes nothing.
            if (autoSuggestEngines.ContainsKey(dictionaryId))
            {
                autoSuggestEngines.Remove(dictionaryId);
            }

            if (listWildEngines.Contains(dictionaryId))
            {
                listWildEngines.Remove(dictionaryId);
            }
        }

        /// <summary>
        /// Clears a hash dictionary and optinally writes out a specified hash dicitonary to disk.
        /// </summary>
        /// <param name="dictionaryId">The supplied dictionary ID.</param>
        /// <param name="clearMode">Specifies wether to first save before clear, save after or don't save.</param>
        public void ClearHashDictionary(
             byte dictionaryId,
             ClearMode clearMode
            )
        {
            IAutoSuggestEngine engineInstance;
            // Only acts on a loaded id that is not a WildEngine; any other id is ignored without
            // error.
            if (autoSuggestEngines.TryGetValue(dictionaryId,out engineInstance) && !listWildEngines.Contains(dictionaryId))
            {
                // The file path is rebuilt from dictionaryPath and the strategy's file name for
                // this id, so it names the file the engine was loaded from when both came from the
                // same folder.
                StringBuilder strBuilder = new StringBuilder().Append(dictionaryPath);
                strBuilder.Append(Path.DirectorySeparatorChar).Append(strategyInstance.DictionaryFilenames[dictionaryId]);
                // The as-cast yields a HashEngine here because LoadDictionary only creates
                // HashEngine or WildEngine, and WildEngine ids were excluded above.
                HashEngine hashEngine = engineInstance as HashEngine;
                switch (clearMode)
                {
                    // SaveAfterClear writes a file with empty tables but the same three limits in
                    // its header, so a later reload starts empty; SaveBeforeClear keeps the file
                    // and empties memory only.
                    case ClearMode.SaveAfterClear:
                        hashEngine.ClearEntries();
                        hashEngine.Save(strBuilder.ToString());
                        break;
                    case ClearMode.SaveBeforeClear:
                        hashEngine.Save(strBuilder.ToString());
                        hashEngine.ClearEntries();
                        break;
                    default:
                        hashEngine.ClearEntries();
                        break;
                }
            }
        }

        /// <summary>
        /// Loads from a file a dictionary and associates it with an ID.
        /// </summary>
        /// <param name="dictionaryId">The supplied dictionary ID.</param>
        /// <param name="fileName">The supplied dictionary filename.</param>
        public void LoadDictionary(
             byte dictionaryId,
             string fileName
            )
        {
            // Only ids 0 to 6 are accepted; any other id returns without touching the existing
            // state.
            if (dictionaryId > 6 || dictionaryId < 0)
            {
                return;
            }
            // fileName is relative to the app folder, because GetAppFolder already ends with a
            // separator.
            FileInfo fileToRead = new FileInfo(GetAppFolder()+fileName);
            if (!fileToRead.Exists)
            {
                return;
            }
            // As with the missing-file, bad-extension and false-Initialize cases, this early
            // return keeps any engine already loaded under this id.
            if ((fileToRead.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                return;
            }
            IAutoSuggestEngine newInstance = null;
            // The switch compares the extension case-sensitively, so a file ending in ".HASH"
            // falls to default and is not loaded.
            switch (fileToRead.Extension)
            {
                case ".hash":
                    newInstance = new HashEngine();
                    break;
                case ".wild":
                    newInstance = new WildEngine();
                    break;
                default:
                    return;
            }
            try
            {
                // The engine is swapped in only after Initialize succeeds, so a reload that
                // returns false leaves the previous engine working.
                if (newInstance.Initialize(fileToRead.FullName))
                {
                    if (autoSuggestEngines.ContainsKey(dictionaryId))
                    {
                        autoSuggestEngines.Remove(dictionaryId);
                    }
                    autoSuggestEngines.Add(dictionaryId, newInstance);
                    // Clearing the wild flag before re-adding it keeps the list free of duplicates
                    // and correct when a .hash file replaces a .wild one under the same id.
                    listWildEngines.Remove(dictionaryId);
                    if (newInstance is WildEngine)
                    {
                        listWildEngines.Add(dictionaryId);
                    }
                    // Every successful load sets this field, so after several loads it holds the
                    // folder of the last one.
                    dictionaryPath = fileToRead.DirectoryName;
                }
            }
            catch
            {
                // If Initialize throws, for example on a corrupt header, the exception is
                // swallowed and the old engine is also dropped, so the id ends up unloaded; this
                // differs from the false return, which keeps the old engine.
                if (autoSuggestEngines.ContainsKey(dictionaryId))
                {
                    autoSuggestEngines.Remove(dictionaryId);
                }
            }
        }

        /// <summary>
        /// Executes a query against the attached dictionaries and passes the results of each dictionary to the strategy.
        /// </summary>
        /// <param name="query">The input to be suggested about.</param>
        public void GetMatchesWithStrategy(string query)
        {
            // Does nothing when no strategy was installed.
            if (strategyInstance != null)
            {
                // Visits ids 0 to 6, the ids LoadDictionary accepts, and each id's result replaces
                // that id's previous entry in the strategy.
                for (byte i = 0; i <= 6; i++)
                {
                    // Per-id size, backoff and infix flags always come from
                    // DictionaryStrategyInterleave's static tables, whatever strategy is
                    // installed. For id 3 the call asks for 2 matches, anywhere in the text, with
                    // no backoff.
                    List<string> newEntries = GetMatches(query, i, DictionaryStrategyInterleave.SourceToMaxSize[i], DictionaryStrategyInterleave.sourceToBackoff[i], DictionaryStrategyInterleave.sourceToInfix[i], strategyInstance.PrependDictionaryId, strategyInstance.PrependBackoffIndicator);
                    // An unloaded id yields an empty list, which still makes AddEntries drop that
                    // id's earlier results.
                    strategyInstance.AddEntries(newEntries, i);
                }
            }
        }

        /// <summary>
        /// Execute a query agains the attached dictionaries.
        /// </summary>
        /// <param name="query">The input to be suggested about.</param>
        /// <param name="dictionaryId">The dictionary to be queried.</param>
        /// <param name="numMaxMatches">The requested number of suggestions.</param>
        /// <param name="withBackoff">Enable backoff for suggestions.</param>
        /// <param name="withAnyMatch">Match the query anywhere at a word boundary instead of only at the start.</param>
        /// <param name="prependDictionaryId">Prepend the dictionary id to each suggestion.</param>
        /// <param name="prependBackoffIndicator">Prepend the backoff indicator to each suggestion.</param>
        /// <returns>List of matches along with a leading reason number (0 : request entries, 1 : backoff)</returns>
        public List<string> GetMatches(
             string query,
             byte dictionaryId,
             byte numMaxMatches,
             bool withBackoff,            
             bool withAnyMatch,
             bool prependDictionaryId,
             bool prependBackoffIndicator
            )
        {
            List<string> retSuggestions = new List<string>();
            // An unloaded id yields an empty list instead of an error.
            if (!autoSuggestEngines.ContainsKey(dictionaryId))
            {
                return retSuggestions;
            }
            List<AutoMatch> listMatches;
            // White-space runs collapse to a single space. Leading white space is removed, while a
            // trailing space is kept because backoff uses it.
            query = removeExtraWhiteSpaces(query).TrimStart();
            // An engine may reject this count; HashEngine throws when it exceeds the file's
            // extraction limit, and nothing here catches that exception.
            uint cMaxMatches = numMaxMatches;
            string inputText;
            // A trailing char-26 marker is what HashEngine requires. A leading marker as well
            // switches it to infix lookup, so "new yo" becomes marker + "new yo" + marker when
            // withAnyMatch is set.
            if(!withAnyMatch)
                inputText = query + Convert.ToChar(26);
            else
                inputText = Convert.ToChar(26) + query + Convert.ToChar(26);

            IAutoSuggestEngine engineInstance = autoSuggestEngines[dictionaryId];
            // The engine already caps and orders the list, so entries are tagged below in the
            // order received.
            listMatches = engineInstance.GetMatches(inputText, cMaxMatches);

            StringBuilder appendedDetails = new StringBuilder();
            // Each result is tagged with the non-backoff indicator and then the id. With both
            // flags set, id 3 and text "pizza" give "03pizza".
            for (int j = 0; j < listMatches.Count; j++)
            {
                if (prependBackoffIndicator)
                {
                    appendedDetails.Append(DictionaryManager.NonBackoffResult);
                }
                if (prependDictionaryId)
                {
                    // Append(byte) writes decimal digits, so ids 0 to 6 take exactly one char;
                    // isRedundantSuggestion and DictionaryStrategyInterleave.AddEntries both count
                    // on that width.
                    appendedDetails.Append(dictionaryId);
                }
                appendedDetails.Append(listMatches[j].Text.Trim());
                retSuggestions.Add(appendedDetails.ToString());
                // The builder is emptied so that the next entry starts without this one's text.
                appendedDetails.Remove(0, appendedDetails.Length);
            }

            // Backoff only fills the gap; a full primary result list is returned unchanged.
            if (retSuggestions.Count < numMaxMatches)
            {
                if (withBackoff)
                {
                    // The normalized query is used, so a trailing space still shapes the patterns
                    // and the rebuilt suggestions.
                    List<string> listBackoffSearchPatterns = generateBackoff(query);
                    for (int j = 0; j < listBackoffSearchPatterns.Count; j++)
                    {
                        // Each pattern gets the trailing marker that HashEngine requires. Patterns
                        // that begin with the marker go to its infix search, which also merges a
                        // prefix search on the rest.
                        List<AutoMatch> listBackOffMatches = engineInstance.GetMatches(listBackoffSearchPatterns[j] + Convert.ToChar(26), cMaxMatches);
                        addBackoffSuggestions(listBackOffMatches, retSuggestions, query, numMaxMatches, dictionaryId, prependDictionaryId, prependBackoffIndicator);
                        // Stops trying further patterns once the list reaches the requested size;
                        // addBackoffSuggestions never adds past it.
                        if (retSuggestions.Count == numMaxMatches)
                        {
                            break;
                        }
                    }
                }
            }
            return retSuggestions;
        }

        /// <summary>
        /// Adds to a list of suggestions any backoff suggestions based on the given query
        /// </summary>
        /// <param name="backoffMatches">the backoff suggestions submissive to the given query</param>
        /// <param name="listSuggestions">the list of suggestions to be appended to</param>
        /// <param name="query">the given query to be suggested about</param>
        /// <param name="numMaxMatches">the total number of returned suggestions</param>
        /// <param name="dictionaryId">the id of the dictionary with the backoff suggestions</param>
        private void addBackoffSuggestions(List<AutoMatch> backoffMatches, List<string> listSuggestions, string query, int numMaxMatches, byte dictionaryId, bool prependDictionaryId, bool prependBackoffIndicator)
        {
            string backoffSuggestion;
            string suggestion;
            for (int i = 0; i < backoffMatches.Count; i++)
            {
                // The size check comes before each addition, so the list never grows beyond
                // numMaxMatches.
                if (listSuggestions.Count == numMaxMatches)
                {
                    return;
                }
                backoffSuggestion = backoffMatches[i].Text.Trim();
                // The backoff match is rewritten into a continuation of the user's own query, and
                // an empty result means none of its words fit.
                suggestion = createSuggestionFromBackoff(query, backoffSuggestion);
                // Duplicates are judged on the text after the tag chars, so a backoff result equal
                // to a primary one is not added twice.
                if (!string.IsNullOrEmpty(suggestion) && !isRedundantSuggestion(prependDictionaryId, prependBackoffIndicator, listSuggestions, suggestion))
                {
                    StringBuilder appendedDetails = new StringBuilder();
                    if (prependBackoffIndicator)
                    {
                        appendedDetails.Append(DictionaryManager.BackoffResult);
                    }                    
                    if (prependDictionaryId)
                    {
                        appendedDetails.Append(dictionaryId);
                    }
                    appendedDetails.Append(suggestion);                    
                    listSuggestions.Add(appendedDetails.ToString());
                }
            }
        }

        private bool isRedundantSuggestion(bool prependDictionaryId, bool prependBackoffIndicator, List<string> listSuggestions, string suggestion)
        {
            // Counts tag chars, one per enabled flag, which assumes one-char ids. With both flags,
            // "03pizza" is compared as "pizza".
            int index = 0;
            if (prependDictionaryId)
            {
                index = index + 1;
            }
            if (prependBackoffIndicator)
            {
                index = index + 1;
            }
            for (int i = 0; i < listSuggestions.Count; i++)
            {
                if (listSuggestions[i].Substring(index).Equals(suggestion))
                {
                    return true;
                }
            }
            return false;
        }

        private string createSuggestionFromBackoff(string query, string backoffMatch)
        {
            // An empty query, for which generateBackoff only yields an empty pattern list, returns
            // the match itself.
            backoffMatch = backoffMatch.Trim();
            if (query.Equals(""))
            {
                return backoffMatch;
            }
            string trimmedQuery = query.Trim();
            string returnMatch;
            string[] querySplits = trimmedQuery.Split(new char[] { ' ' });
            string lastElement;
            // A trailing space means the user has finished the last word, and
            // getMatchedWordInBackoff then returns the word after it instead of a completion.
            if (query.EndsWith(" "))
            {
                lastElement = querySplits[querySplits.Length - 1] + " ";
            }
            else
            {
                lastElement = querySplits[querySplits.Length - 1];
            }
            // Example: query "best pi" with match "pizza hut" gives last word "pi" and matched
            // word "pizza".
            string matchedWord = getMatchedWordInBackoff(lastElement, backoffMatch);
            if (!matchedWord.Equals(""))
            {
                // Trailing-space case: query "new " with match "new york" gives "new york".
                // String.Replace rewrites every occurrence of "new " in the query, not only the
                // last.
                if (lastElement.EndsWith(" "))
                {
                    returnMatch = query.Replace(lastElement, lastElement + matchedWord);
                }
                else
                {
                    // With several words, only the last split is replaced and the words are
                    // rejoined with single spaces, so "best pi" becomes "best pizza".
                    if (querySplits.Length > 1)
                    {
                        querySplits[querySplits.Length - 1] = querySplits[querySplits.Length - 1].Replace(lastElement, matchedWord);
                        StringBuilder strQueryPrefix = new StringBuilder();
                        for (int i = 0; i < querySplits.Length; i++)
                        {
                            if (i != 0)
                            {
                                strQueryPrefix.Append(" ");
                            }
                            strQueryPrefix.Append(querySplits[i]);
                        }
                        returnMatch = strQueryPrefix.ToString();
                    }
                    else
                    {
                        // A single-word query is replaced outright, so "pi" becomes "pizza".
                        returnMatch = query.Replace(lastElement, matchedWord);
                    }
                }
                return returnMatch;
            }
            // No word of the match starts with the last query word, and the caller skips empty
            // results.
            return "";
        }

        private string getMatchedWordInBackoff(string substring, string backoffMatch)
        {
            // Matches are split on single spaces, which is why stored texts are
            // whitespace-normalized.
            string[] suggestions = backoffMatch.Split(new char[] { ' ' });
            bool hasSpaceContinued = false;
            // The trailing space is removed for the StartsWith test and remembered as a request
            // for the following word.
            if (substring.EndsWith(" "))
            {
                substring = substring.TrimEnd();
                hasSpaceContinued = true;
            }
            for (int i = 0; i < suggestions.Length; i++)
            {
                if (suggestions[i].StartsWith(substring))
                {
                    if (!hasSpaceContinued)
                    {
                        return suggestions[i];
                    }
                    else
                    {
                        // When the matched word is the last one, no following word exists, so the
                        // result is empty.
                        if (i + 1 <= suggestions.Length - 1)
                        {
                            return suggestions[i + 1];
                        }
                        else
                        {
                            return "";
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Remove extra white spaces with a single white space.
        /// </summary>
        /// <param name="query">String to be normalized</param>
        /// <returns>Normalized string</returns>
        public static string removeExtraWhiteSpaces(string query)
        {
            // Only runs of two or more white-space chars collapse: "a  \t b" becomes "a b", while
            // a lone tab in "a\tb" stays as it is.
            return System.Text.RegularExpressions.Regex.Replace(query, @"\s{2,}", " ");
        }


        /// <summary>
        /// Builds patterns that drop leading words one at a time. For "new york pi" with M as the
        /// marker they are M+" york pi", M+"york pi", M+" pi", M+"pi"; the last word's pattern is
        /// skipped because it is already present. For "pi" only M+"pi" is produced.
        /// </summary>
        private List<string> generateBackoff(string query)
        {
            List<string> listBackoffPatterns = new List<string>();
            string[] querySplits = query.Split(new char[] { ' ' });
            string currentSplit;
            for (int i = 0; i < querySplits.Length; i++)
            {
                if (querySplits[i].Length >= 1)
                {
                    currentSplit = querySplits[i];
                    if (i < querySplits.Length - 1)
                    {
                        // String.Replace substitutes every occurrence of the word in the remaining
                        // query, and the marker then stands for the dropped word.
                        query = query.Replace(currentSplit, Convert.ToChar(26).ToString());
                        listBackoffPatterns.Add(query);
                        // Removing the marker and its following space leaves the rest of the
                        // query, which is kept for the next word and is also emitted with a
                        // leading marker.
                        query = query.Replace(Convert.ToChar(26) + " ", "");
                        listBackoffPatterns.Add(Convert.ToChar(26) + query);
                    }
                    else
                    {
                        // The last word gets its own pattern only if the previous step has not
                        // already produced it.
                        string strBackoffLastPattern = Convert.ToChar(26) + currentSplit;
                        if (!listBackoffPatterns.Contains(strBackoffLastPattern))
                        {
                            listBackoffPatterns.Add(strBackoffLastPattern);
                        }
                    }
                }
            }
            return listBackoffPatterns;
        }

        /// <summary>
        /// Inserts a new entry to the specified dictionary. An entry that is already present is moved to the front with the given count.
        /// </summary>
        /// <param name="newEntry">the string to be added</param>
        /// <param name="dictionaryId">the dictionary ID to which the string is to be added</param>
        /// <param name="entryCount">the count value of the entry</param>
        public void AddToDictionary(string newEntry, byte dictionaryId, int entryCount)
        {
            // WildEngine ids throw, and a non-wild id with no loaded engine is ignored without
            // error.
            if (!listWildEngines.Contains(dictionaryId))
            {
                IAutoSuggestEngine engineInstance;
                if (autoSuggestEngines.TryGetValue(dictionaryId, out engineInstance))
                {
                    // Whitespace runs collapse here, and InsertElement trims the ends, so stored
                    // texts split cleanly on single spaces.
                    newEntry = removeExtraWhiteSpaces(newEntry);
                    ((HashEngine)engineInstance).InsertElement(newEntry, entryCount);
                    if (!listUpdatedEngines.Contains(dictionaryId))
                    {
                        listUpdatedEngines.Add(dictionaryId);
                    }
                }
            }
            else
            {
                // Callers seeding dictionaries at load time hit this exception for any id loaded
                // from a .wild file.
                throw new Exception("Cannot add entries to Wild formatted dictionaries");
            }
        }

        /// <summary>
        /// Saves any updated dictionaries to file and unloads the dictionaries that are currently attached
        /// </summary>
        public void Close() 
        {
            // Without a strategy, nothing is saved, but Wild engines are still un-initialized
            // below.
            if (strategyInstance != null)
            {
                for (int i = 0; i < strategyInstance.PersistablDictionaryIds.Count; i++)
                {
                    byte id = strategyInstance.PersistablDictionaryIds[i];
                    // A dictionary that was missing or read-only at load time is not loaded and is
                    // not saved.
                    if (!autoSuggestEngines.ContainsKey(id))
                    {
                        continue;
                    }
                    StringBuilder strBuilder = new StringBuilder().Append(dictionaryPath);
                    strBuilder.Append(Path.DirectorySeparatorChar).Append(strategyInstance.DictionaryFilenames[id]);
                    ((HashEngine)autoSuggestEngines[id]).Save(strBuilder.ToString());

                }
            }
            // Engines stay in the map after this loop; only the listed WildEngine instances are
            // un-initialized.
            for (byte i = 0; i < listWildEngines.Count; i++)
            {
                ((WildEngine)autoSuggestEngines[listWildEngines[i]]).UnInitialize();
            }
        }

        #endregion

        #region IDisposable Members
        /// <summary>
        /// Static, so after one Dispose every later call, including the finalizer's, skips Close.
        /// </summary>
        static bool hasBeenDisposed;
        public virtual void Dispose()
        {
            if (!hasBeenDisposed)
            {
                Close();
                hasBeenDisposed = true;
            }
        }

        /// <summary>
        /// Finalization runs Dispose, so Close can run on the finalizer thread if no one disposed
        /// the instance.
        /// </summary>
        ~DictionaryManager()
        {
            Dispose();
        }
        #endregion
    }



    /// <summary>
    /// Dictionary engine keeping prefix and infix lookup tables in memory.
    /// </summary>
    public class HashEngine : IAutoSuggestEngine
    {
        /// <summary>
        /// Longest key length stored in either table; stays -1 until Encode or Initialize sets it.
        /// </summary>
        private int m_maxKeyLength = -1;
        /// <summary>
        /// Size cap for lists under keys shorter than m_maxKeyLength, and the largest match count
        /// GetMatches accepts.
        /// </summary>
        private int m_maxExtractions = -1;
        /// <summary>
        /// Size cap for lists under full-length keys. Initialize requires it to be at least
        /// m_maxExtractions, because longer queries filter these lists.
        /// </summary>
        private int m_maxHistory = -1;

        // Two hashtables are necessary to store the full strings and the infix strings
        // These hashtables have as keys of a maximum of m_maxKeyLength chars
        private Dictionary<string, List<AutoMatch>> m_dictPrefix;
        /// <summary>
        /// Keyed by the first 0..m_maxKeyLength chars of every suffix that starts just after a
        /// space, so "new york pizza" is indexed under "york pizza" and "pizza".
        /// </summary>
        private Dictionary<string, List<AutoMatch>> m_dictInfix;

        /// <summary>
        /// Reads lines of the form "score&lt;TAB&gt;text"; any line without exactly two tab fields,
        /// including an empty one, throws, and a non-numeric score throws from Convert.ToInt32.
        /// </summary>
        public void Encode(string filename, string outputDir, int maxKeyLength, int maxExtractions, int maxHistory)
        {
            m_maxKeyLength = maxKeyLength;
            m_maxExtractions = maxExtractions;
            m_maxHistory = maxHistory;

            // Create the two hashtables
            m_dictPrefix = new Dictionary<string, List<AutoMatch>>();
            m_dictInfix = new Dictionary<string, List<AutoMatch>>();

            // Create the hashtables
            using (StreamReader din = new StreamReader(filename))
            {
                string sIn;
                // Read all the lines 
                while ((sIn = din.ReadLine()) != null)
                {
                    string[] splitLine = sIn.Split(new Char[] { '\t' });
                    if (splitLine.Length != 2)
                    {
                        throw new Exception("Error in data file: '" + sIn + "'");
                    }

                    // the resulting text must be without extra spaces, this is the normalization step
                    AutoMatch extraction = new AutoMatch();
                    // Lists only keep the earliest lines that fit under each cap, so list order
                    // and truncation follow file order rather than Score.
                    extraction.Score = Convert.ToInt32(splitLine[0]);
                    extraction.Text = splitLine[1].Trim();

                    string strRemainder = extraction.Text;
                    AddToDict(m_dictPrefix, extraction, strRemainder);

                    // Each space starts an infix suffix; i is moved past the space so the next
                    // search begins after it.
                    int i = 0;
                    while ((i = strRemainder.IndexOf(' ', i)) != -1)
                    {
                        i++;
                        string strSubRemainder = strRemainder.Substring(i);
                        AddToDict(m_dictInfix, extraction, strSubRemainder);
                    }
                }
            }
            // The binary tables are written to the same path the text was read from, after the
            // reader has been closed.
            Save(filename);
        }
        /// <summary>
        /// Keeps the three limits, so the engine can be refilled by InsertElement or saved as an
        /// empty dictionary.
        /// </summary>
        public void ClearEntries()
        {
            m_dictInfix.Clear();
            m_dictPrefix.Clear();
        }
        /// <summary>
        /// With m_maxKeyLength 3, "pizza" is added under "", "p", "pi" and "piz"; "pi" stops after
        /// "pi" because a key cannot be longer than the text.
        /// </summary>
        private void AddToDict(Dictionary<string, List<AutoMatch>> dict, AutoMatch automatch, string str)
        {
            for (int keyLength = 0; keyLength <= m_maxKeyLength; keyLength++)
            {
                if (keyLength > str.Length)
                {
                    return;
                }

                // Check if we are breaking up into pieces, or maintaining the key in the hashtable
                string keyStr = str.Substring(0, keyLength);
                if (!(dict.ContainsKey(keyStr)))
                {
                    dict[keyStr] = new List<AutoMatch>();
                }
                // Insert a new string to the dictionary if new
                // This is the step where overflows can occur so there are seperate checks for limiting the size of the entries
                // We either have a key of length key.Length == m_maxKeyLength with its m_maxHistory, or a full string (key.Length < m_maxKeyLength) with its m_maxExtractions
                // this is already normalized so there are no postfix or prefix white spaces, and internal whitespaces are part of intentionality provided
                // the search algorithms will look for prefixes/infix strings that start at word boundaries
                if ((keyLength == m_maxKeyLength && dict[keyStr].Count < m_maxHistory) || (keyLength < m_maxKeyLength && dict[keyStr].Count < m_maxExtractions))
                {
                    dict[keyStr].Add(automatch);

                }
            }
        }

        public void Save(string filename)
        {
            // FileMode.Create overwrites any existing file at the path.
            using (Stream stream = File.Open(filename, FileMode.Create))
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    // Layout: three Int32 limits, then for each table a key count followed by, for
                    // each key, a length-prefixed string, an Int32 match count and that many
                    // Int32-score and string-text pairs; Initialize reads back in the same order.
                    writer.Write(m_maxKeyLength);
                    writer.Write(m_maxExtractions);
                    writer.Write(m_maxHistory);

                    // Write the prefix dictionary
                    // No of elements
                    writer.Write(m_dictPrefix.Count);
                    foreach (KeyValuePair<string, List<AutoMatch>> entry in m_dictPrefix)
                    {
                        // Key
                        writer.Write(entry.Key);
                        // Number of matches
                        writer.Write(entry.Value.Count);
                        // Score and text of each match
                        foreach (AutoMatch am in entry.Value)
                        {
                            writer.Write(am.Score);
                            writer.Write(am.Text);
                        }

                    }

                    // Write the infix dictionary
                    writer.Write(m_dictInfix.Count);
                    foreach (KeyValuePair<string, List<AutoMatch>> entry in m_dictInfix)
                    {
                        // Key
                        writer.Write(entry.Key);
                        // Number of matches
                        writer.Write(entry.Value.Count);
                        // Score and text of each match
                        foreach (AutoMatch am in entry.Value)
                        {
                            writer.Write(am.Score);
                            writer.Write(am.Text);
                        }

                    }
                }
            }
        }
        /// <summary>
        /// Moves an entry to the front of every list it belongs to, with the new score. With a cap
        /// of 3 and list [a,b,c], inserting "d" gives [d,a,b], and re-inserting "b" then gives
        /// [b,d,a].
        /// </summary>
        public void InsertElement(string strElement, int countElement)
        {
            AutoMatch extraction = new AutoMatch();
            extraction.Score = countElement;
            extraction.Text = strElement.Trim();
            // Existing copies are matched by text alone, whatever their score, and removed first
            // so the entry appears once per list.
            RemoveInDict(m_dictPrefix, extraction, extraction.Text);
            InsertInDict(m_dictPrefix, extraction, extraction.Text);
            int i = 0;
            // Infix suffixes are handled the same way, one per space in the trimmed text.
            while ((i = extraction.Text.IndexOf(' ', i)) != -1)
            {
                i++;
                string strSubRemainder = extraction.Text.Substring(i);
                RemoveInDict(m_dictInfix, extraction, strSubRemainder);
                InsertInDict(m_dictInfix, extraction, strSubRemainder);
            }
        }
        /// <summary>
        /// Only the lists under the key path of str are scanned, backwards so RemoveAt does not
        /// skip an item.
        /// </summary>
        private void RemoveInDict(Dictionary<string, List<AutoMatch>> dict, AutoMatch automatch, string str)
        {
            for (int keyLength = 0; keyLength <= m_maxKeyLength; keyLength++)
            {
                if (keyLength > str.Length)
                {
                    return;
                }
                string keyStr = str.Substring(0, keyLength);
                List<AutoMatch> list = null;
                if (dict.TryGetValue(keyStr, out list))
                {
                    for (int i = list.Count - 1; i >= 0; i--)
                    {
                        if (list[i].Text == automatch.Text)
                        {
                            list.RemoveAt(i);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Insertion at index 0 makes recent inserts rank first in prefix results, whatever their
        /// score.
        /// </summary>
        private void InsertInDict(Dictionary<string, List<AutoMatch>> dict, AutoMatch automatch, string str)
        {
            for (int keyLength = 0; keyLength <= m_maxKeyLength; keyLength++)
            {
                if (keyLength > str.Length)
                {
                    return;
                }

                // Check if we are breaking up into pieces, or maintaining the key in the hashtable
                string keyStr = str.Substring(0, keyLength);
                if (!(dict.ContainsKey(keyStr)))
                {
                    dict[keyStr] = new List<AutoMatch>();
                }
                // Insert a new string to the dictionary if new
                // This is the step where overflows can occur so there are seperate checks for limiting the size of the entries
                // We either have a key of length key.Length == m_maxKeyLength with its m_maxHistory, or a full string (key.Length < m_maxKeyLength) with its m_maxExtractions
                // this is already normalized so there are no postfix or prefix white spaces, and internal whitespaces are part of intentionality provided
                // the search algorithms will look for prefixes/infix strings that start at word boundaries
                dict[keyStr].Insert(0, automatch);
                // Inserting into a list already at its cap leaves it one over, so the element at
                // the cap index, the old tail, is dropped.
                if (keyLength == m_maxKeyLength && dict[keyStr].Count > m_maxHistory)
                {
                    dict[keyStr].RemoveAt(m_maxHistory);
                }
                else if (keyLength < m_maxKeyLength && dict[keyStr].Count > m_maxExtractions)
                {
                    dict[keyStr].RemoveAt(m_maxExtractions);
                }
            }
        }

        /// <summary>
        /// Returns false only when the file is missing; a header or count that breaks the limits
        /// throws, and a truncated file throws from BinaryReader.
        /// </summary>
        public bool Initialize(string filename)
        {
            if (File.Exists(filename))
            {
                using (Stream stream = File.Open(filename, FileMode.Open))
                {
                    using (BinaryReader binaryReader = new BinaryReader(stream))
                    {
                        m_maxKeyLength = binaryReader.ReadInt32();
                        m_maxExtractions = binaryReader.ReadInt32();
                        m_maxHistory = binaryReader.ReadInt32();
                        // Rejects negative limits, and requires m_maxHistory to be at least
                        // m_maxExtractions.
                        if (m_maxKeyLength < 0 || m_maxExtractions < 0 || m_maxHistory < 0 || m_maxHistory < m_maxExtractions)
                        {
                            throw new Exception("Corrupt file: " + filename);
                        }
                        m_dictPrefix = new Dictionary<string, List<AutoMatch>>();

                        // Prefix dict
                        int keyCount = binaryReader.ReadInt32();
                        for (int j = 0; j < keyCount; j++)
                        {
                            string strKey = binaryReader.ReadString();
                            int matchCount = binaryReader.ReadInt32();
                            // Every key must hold at least one match and no more than its cap:
                            // m_maxExtractions for short keys, m_maxHistory for all keys.
                            if (matchCount <= 0 || (strKey.Length < m_maxKeyLength && matchCount > m_maxExtractions) || matchCount > m_maxHistory)
                            {
                                throw new Exception("Corrupt file: " + filename);
                            }
                            List<AutoMatch> listAutoMatch = new List<AutoMatch>();

                            for (int l = 0; l < matchCount; l++)
                            {
                                AutoMatch am = new AutoMatch();
                                am.Score = binaryReader.ReadInt32();
                                am.Text = binaryReader.ReadString();
                                listAutoMatch.Add(am);
                            }
                            m_dictPrefix[strKey] = listAutoMatch;
                        }

                        // Infix dict
                        m_dictInfix = new Dictionary<string, List<AutoMatch>>();
                        keyCount = binaryReader.ReadInt32();
                        for (int j = 0; j < keyCount; j++)
                        {
                            string strKey = binaryReader.ReadString();
                            int matchCount = binaryReader.ReadInt32();
                            if (matchCount <= 0 || (strKey.Length < m_maxKeyLength && matchCount > m_maxExtractions) || matchCount > m_maxHistory)
                            {
                                throw new Exception("Corrupt file: " + filename);
                            }
                            List<AutoMatch> listAutoMatch = new List<AutoMatch>();

                            for (int l = 0; l < matchCount; l++)
                            {
                                AutoMatch am = new AutoMatch();
                                am.Score = binaryReader.ReadInt32();
                                am.Text = binaryReader.ReadString();
                                listAutoMatch.Add(am);
                            }
                            m_dictInfix[strKey] = listAutoMatch;
                        }
                    }
                }
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Input must end with the char-26 marker. A leading marker selects infix search merged
        /// with a prefix search; otherwise only the prefix table is used.
        /// </summary>
        public List<AutoMatch> GetMatches(string strWild, uint cMaxMatches)
        {
            if (!strWild.EndsWith(Convert.ToChar(26).ToString(), StringComparison.Ordinal))
            {
                throw new Exception("Incorrect query format");
            }
            // Callers asking for more than the file's extraction limit get an exception, so each
            // caller's size table must fit the loaded files.
            if (cMaxMatches > m_maxExtractions)
            {
                throw new Exception("Too many matches requested");
            }
            List<AutoMatch> matches = null;
            // The marker alone is treated as a prefix query for the empty key, which returns the
            // first entries of that key's list.
            if (strWild.StartsWith(Convert.ToChar(26).ToString(), StringComparison.Ordinal) && strWild != Convert.ToChar(26).ToString())
            {
                // searches the infix dict
                string strWildSearchPattern = strWild[1] == ' ' ? strWild.Substring(2, strWild.Length - 3) : strWild.Substring(1, strWild.Length - 2);
                // The search pattern is the text between the markers, without one space after the
                // leading marker; for M+" yo"+M it is "yo", looked up under its first
                // m_maxKeyLength chars.
                string strWildSearchPatternPrefix = strWildSearchPattern.Length >= m_maxKeyLength ? strWildSearchPattern.Substring(0, m_maxKeyLength) : strWildSearchPattern;
                List<AutoMatch> listMatches = null;

                if (!m_dictInfix.TryGetValue(strWildSearchPatternPrefix, out listMatches))
                {
                    matches = new List<AutoMatch>();
                }
                // Push the resulting matches here
                else if (strWildSearchPattern.Length < m_maxKeyLength)
                {
                    // A pattern shorter than the key length is itself a key, so its list is
                    // already the answer and only needs truncating.
                    matches = new List<AutoMatch>(listMatches);
                    if (matches.Count > cMaxMatches)
                    {
                        matches.RemoveRange((int)cMaxMatches, (int)(matches.Count - cMaxMatches));
                    }
                }
                else
                {
                    matches = new List<AutoMatch>();
                    // Sequentially search through the listMatches for occurences of strWildSearchPattern
                    foreach (AutoMatch am in listMatches)
                    {
                        // A long pattern shares its list with other texts under the same key
                        // prefix, so each text is checked for the full pattern anywhere in it.
                        if (am.Text.IndexOf(strWildSearchPattern) != -1)
                        {
                            matches.Add(am);
                            if (matches.Count == cMaxMatches)
                            {
                                break;
                            }
                        }
                    }
                }
                // The recursive call drops the leading marker, so "yo"+M is searched as a prefix;
                // the merged list is then sorted by descending score and truncated.
                matches.AddRange(
                    GetMatches(strWild.Substring(1, strWild.Length - 1), cMaxMatches));
                matches.Sort();
                if (matches.Count > cMaxMatches)
                {
                    matches.RemoveRange((int)cMaxMatches, matches.Count - (int)cMaxMatches);
                }
            }
            else
            {
                // searches the prefix dict
                string strWildSearchPattern = strWild.Substring(0, strWild.Length - 1);
                // Pattern "pizza" with m_maxKeyLength 3 uses key "piz", and the texts in its list
                // are then filtered by StartsWith.
                string strWildSearchPatternPrefix = strWildSearchPattern.Length >= m_maxKeyLength ? strWildSearchPattern.Substring(0, m_maxKeyLength) : strWildSearchPattern;
                List<AutoMatch> listMatches = null;
                // An unknown key means no stored text starts with the pattern.
                if (!m_dictPrefix.TryGetValue(strWildSearchPatternPrefix, out listMatches))
                {
                    return new List<AutoMatch>();
                }
                else if (strWildSearchPattern.Length < m_maxKeyLength)
                {
                    matches = new List<AutoMatch>(listMatches);
                    if (matches.Count > cMaxMatches)
                    {
                        matches.RemoveRange((int)cMaxMatches, (int)(matches.Count - cMaxMatches));
                    }
                }
                else
                {
                    matches = new List<AutoMatch>();
                    // Sequentially search through the listMatches for occurences of strWildSearchPattern
                    foreach (AutoMatch am in listMatches)
                    {
                        if (am.Text.StartsWith(strWildSearchPattern))
                        {
                            matches.Add(am);
                            if (matches.Count == cMaxMatches)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            // Prefix results keep their stored list order and are not sorted by score.
            return matches;
        }
    }

    /// <summary>
    /// Interleaves the results of the attached dictionaries by dictionary priority, followed by backoff results
    /// </summary>
    public class DictionaryStrategyInterleave : IDictionaryStrategy
    {
        /// <summary>
        /// Indexed by dictionary id: the match count requested from each id, and the most
        /// non-backoff results kept per id when merging.
        /// </summary>
        public static readonly byte[] SourceToMaxSize = { 5, 2, 3, 2, 3, 5, 2 };
        /// <summary>
        /// Only id 3 is queried without backoff.
        /// </summary>
        public static readonly bool[] sourceToBackoff = { true, true, true, false, true, true, true };
        /// <summary>
        /// Only id 3 is matched anywhere in the text instead of only at its start.
        /// </summary>
        public static readonly bool[] sourceToInfix = { false, false, false, true, false, false, false };
        /// <summary>
        /// Dictionary source to priority mapping
        /// </summary>
        private static byte[] sourceToPrio = { 0, 1, 3, 4, 5, 6, 2 };

        /// <summary>
        /// Priority to ssource mapping
        /// </summary>
        private static byte[] prioToSource = { 0, 1, 6, 2, 3, 4, 5 };

        /// <summary>
        /// Stored by LoadDictionaries and used by the Update methods, which therefore require
        /// LoadDictionaries to have run.
        /// </summary>
        private DictionaryManager manager;

        /// <summary>
        /// Results keyed by priority; SortedList enumerates keys in ascending order, so lower
        /// priority numbers come first in the merged list.
        /// </summary>
        private SortedList<byte, List<string>> entries = new SortedList<byte, List<string>>(7);

        /// <summary>
        /// Filled once by the static constructor and shared by all instances.
        /// </summary>
        static Dictionary<byte, string> dictionaryFilenames;

        /// <summary>
        /// Created on first read of PersistablDictionaryIds.
        /// </summary>
        static List<byte> persistableIds;

        /// <summary>
        /// Must not be null, because UpdateVerticals reads its Length.
        /// </summary>
        private string[] verticals;

        /// <summary>
        /// Read only by UpdateLocalHistory during LoadDictionaries, so it must be set before the
        /// strategy is handed to GetInstance to take effect.
        /// </summary>
        public List<string> History;

        /// <summary>
        /// DictionaryManager uses this map to build reload and save paths, so its names must match
        /// those loaded in LoadDictionaries.
        /// </summary>
        public Dictionary<byte, string> DictionaryFilenames { get { return dictionaryFilenames; } }

        /// <summary>
        /// Ids 1 and 6 are written back on Close when they are loaded. Both must be .hash
        /// dictionaries.
        /// </summary>
        public List<byte> PersistablDictionaryIds
        {
            get
            {
                if (persistableIds == null)
                {
                    // The two ids are taken from SourceName.
                    persistableIds = new List<byte>(2);
                    persistableIds.Add((byte)SourceName.RecentLocalSearch);
                    persistableIds.Add((byte)SourceName.RecentWebSearch);
                }
                return persistableIds;
            }
        }

        /// <summary>
        /// Maps each id 0 to 6 to its file; the extension decides which engine LoadDictionary
        /// creates.
        /// </summary>
        static void LoadDictionaryFilenames()
        {
            dictionaryFilenames = new Dictionary<byte, string>(7);
            dictionaryFilenames.Add(0, "d0.hash");
            dictionaryFilenames.Add(1, "d1.hash");
            dictionaryFilenames.Add(2, "d2.hash");
            dictionaryFilenames.Add(3, "d3.hash");
            dictionaryFilenames.Add(4, "d4.wild");
            dictionaryFilenames.Add(5, "d5.wild");
            dictionaryFilenames.Add(6, "d6.hash");
        }

        /// <summary>
        /// Loads every file, then seeds dictionaries through AddToDictionary with count 0, so
        /// seeded texts go to the front of their lists.
        /// </summary>
        public void LoadDictionaries(DictionaryManager manager)
        {
            this.manager = manager;
            // Missing, read-only or unreadable files are skipped by LoadDictionary, and seeding an
            // unloaded id does nothing.
            manager.LoadDictionary(0, "d0.hash");
            manager.LoadDictionary(1, "d1.hash");
            manager.LoadDictionary(2, "d2.hash");
            manager.LoadDictionary(3, "d3.hash");
            manager.LoadDictionary(4, "d4.wild");
            manager.LoadDictionary(5, "d5.wild");
            manager.LoadDictionary(6, "d6.hash");

            // Exceptions from contact access are swallowed inside UpdateContacts, while an
            // exception from vertical or history seeding, such as a .wild target, reaches the
            // caller.
            UpdateContacts();
            UpdateVerticals();
            UpdateLocalHistory();

        }

        /// <summary>
        /// Backoff results gathered across calls to AddEntries, until ResetBackoffs clears them;
        /// the capacity 5 is not a size limit.
        /// </summary>
        List<string> backoffEntries = new List<string>(5);

        /// <summary>
        /// The verticals array is only stored here and is added to the dictionary when
        /// LoadDictionaries runs.
        /// </summary>
        public DictionaryStrategyInterleave(string[] verticals)
        {
            this.verticals = verticals;
        }

        /// <summary>
        /// Runs before first use of the type, so DictionaryFilenames is never null.
        /// </summary>
        static DictionaryStrategyInterleave()
        {
            LoadDictionaryFilenames();
        }

        #region IDictionaryStrategy Members

        /// <summary>
        /// Splits one id's tagged results: non-backoff entries replace that id's earlier list, and
        /// backoff entries are added to the shared backoff list.
        /// </summary>
        public void AddEntries(List<string> newEntries, byte dictionaryId)
        {
            List<string> listNonBackoffResults = new List<string>();
            for (byte j = 0; j < newEntries.Count; j++)
            {
                // The tag layout relies on both prepend properties returning true: the indicator
                // is at index 0 and the id digit at index 1.
                if (newEntries[j][0] == DictionaryManager.NonBackoffResult)
                {
                    if (!listNonBackoffResults.Contains(newEntries[j]))
                    {
                        listNonBackoffResults.Add(newEntries[j]);
                    }
                }
                else
                {
                    StringBuilder strResultTmp = new StringBuilder(newEntries[j]);
                    // Overwriting the id digit makes the same backoff text from different ids one
                    // entry, so "13pizza" and "63pizza" are both stored as "15pizza".
                    strResultTmp[1] = '5';
                    if (!backoffEntries.Contains(strResultTmp.ToString()))
                    {
                        backoffEntries.Add(strResultTmp.ToString());
                    }
                }
            }
            // Priority replaces the id as the key, so id 6 (priority 2) is listed before id 2
            // (priority 3).
            byte dictPriority = sourceToPrio[dictionaryId];
            if (entries.ContainsKey(dictPriority))
            {
                entries.Remove(dictPriority);
            }
            // An id with no non-backoff results keeps no key at all, rather than an empty list.
            if (listNonBackoffResults.Count > 0)
            {
                entries.Add(dictPriority, listNonBackoffResults);
            }
        }


        /// <summary>
        /// Erases all backoff results
        /// </summary>
        public void ResetBackoffs()
        {
            backoffEntries.Clear();
        }

        public void ResetResults()
        {
            entries.Clear();
        }

        /// <summary>
        /// Output order is each priority's results, capped by its source's SourceToMaxSize, then
        /// backoff results while space remains, finally cut to count. Example: count 5, with 6
        /// results from id 0 and 1 from id 1, gives 5 + 1 = 6 entries, no backoff is added, and the
        /// first 5 are returned.
        /// </summary>
        public List<string> GetSortedPrioritizedEntries(byte count)
        {
            List<string> entryList = new List<string>();

            try
            {
                // prioToSource turns the priority key back into an id, so the cap is the one for
                // the source dictionary.
                for (byte j = 0; j < entries.Count; j++)
                {
                    List<string> dictResults = entries.Values[j];
                    byte source = prioToSource[entries.Keys[j]];
                    if (dictResults.Count <= SourceToMaxSize[source])
                    {
                        entryList.AddRange(dictResults);
                    }
                    else
                    {
                        entryList.AddRange(dictResults.GetRange(0, SourceToMaxSize[source]));
                    }
                }
                // Backoff results are considered only while the list is below count, in the order
                // they were gathered.
                for (int j = 0; entryList.Count < count && j < backoffEntries.Count; j++)
                {
                    int i = 0;
                    bool found = false;
                    string strEntryWithoutIndicator = null;
                    // Entries are compared after dropping their first char, the indicator, so the
                    // rest of the tag is part of the comparison.
                    string strBackoffEntryWithoutIndicator = backoffEntries[j].Substring(1);
                    for (; i < entryList.Count; i++)
                    {
                        strEntryWithoutIndicator = entryList[i].Substring(1);
                        if (strEntryWithoutIndicator == strBackoffEntryWithoutIndicator)
                        {
                            found = true;
                        }
                    }
                    if (!found)
                    {
                        entryList.Add(backoffEntries[j]);
                    }
                }
                // Non-backoff results alone can exceed count, so the final cut is still needed.
                if (entryList.Count > count)
                {
                    return entryList.GetRange(0, count);
                }
                else
                {
                    return entryList;
                }
            }
            catch
            {
                // Any exception returns whatever was gathered so far, instead of an empty list.
                return entryList;
            }
        }

        /// <summary>
        /// Always true; AddEntries reads the indicator at index 0 and needs it.
        /// </summary>
        public bool PrependBackoffIndicator
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Always true; AddEntries overwrites the id digit at index 1 of backoff entries.
        /// </summary>
        public bool PrependDictionaryId
        {
            get
            {
                return true;
            }
        }

        #endregion

        #region extra Methods

        /// <summary>
        /// Adds each non-null vertical in lower case with count 0, which moves it to the front of
        /// its lists.
        /// </summary>
        public void UpdateVerticals()
        {
            if (verticals.Length > 0)
            {
                for (int i = 0; i < verticals.Length; i++)
                {
                    if (verticals[i] != null)
                    {
                        manager.AddToDictionary(verticals[i].ToLower(), (byte)SourceName.Vertical, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Works like the other overload, but uses the given array; the stored one is left
        /// unchanged.
        /// </summary>
        public void UpdateVerticals(string[] verticals)
        {
            if (verticals.Length > 0)
            {
                for (int i = 0; i < verticals.Length; i++)
                {
                    if (verticals[i] != null)
                    {
                        manager.AddToDictionary(verticals[i].ToLower(), (byte)SourceName.Vertical, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when History is null; otherwise adds each item in lower case with count 0.
        /// </summary>
        private void UpdateLocalHistory()
        {
            if (History != null)
            {
                for (int i = 0; i < History.Count; i++)
                {
                    manager.AddToDictionary(History[i].ToLower(), (byte)SourceName.RecentLocalSearch, 0);
                }
            }
        }

        /// <summary>
        /// Any exception while reading contacts is swallowed, so loading continues with whatever
        /// contacts were added before it.
        /// </summary>
        private void UpdateContacts()
        {
            OutlookSession outlookSession = null;
            try
            {
                outlookSession = new OutlookSession();
                ContactCollection contacts = outlookSession.Contacts.Items;
                for (int i = 0; i < contacts.Count; i++)
                {
                    Contact c = contacts[i];
                    // Builds "first [middle ]last", adding the middle name only when it is
                    // non-empty.
                    StringBuilder strBuilder = new StringBuilder(c.FirstName);
                    if (!string.IsNullOrEmpty(c.MiddleName))
                    {
                        strBuilder.Append(" ").Append(c.MiddleName);
                    }
                    strBuilder.Append(" ").Append(c.LastName);
                    if (!string.IsNullOrEmpty(strBuilder.ToString()))
                    {
                        // Names are lower-cased before insertion, in the same way as verticals and
                        // history.
                        manager.AddToDictionary(strBuilder.ToString().ToLower(), (byte)SourceName.Contacts, 0);
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // The session is disposed whether or not reading succeeded.
                if (outlookSession != null)
                {
                    outlookSession.Dispose();
                }
            }
        }

        #endregion
    }
}
