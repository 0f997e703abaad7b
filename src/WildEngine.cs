/*
 * Wraps a native matching library through P/Invoke behind IAutoSuggestEngine. Initialize obtains a
 * native handle that every later extraction call passes back, so it must run first and succeed.
 * GetMatches sends the query as UTF-8 bytes and receives a native result block and an updated
 * count. It copies each phrase and score into managed AutoMatch objects, then frees the block.
 * UnInitialize releases the handle and clears the field; it is not part of the interface, so
 * callers must invoke it on the concrete type.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace AutoSuggestEngine
{
    public class WildEngine : IAutoSuggestEngine
    {
        // Define a handle to the Wild engine
        private IntPtr handleWildEngine;

        [DllImport("WildEngineDLL.dll", EntryPoint = "WildThingInitialize", CallingConvention = CallingConvention.Winapi)]
        private static extern IntPtr DLL_Initialize(string fileName);


        [DllImport("WildEngineDLL.dll", EntryPoint = "WildThingUnInitialize", CallingConvention = CallingConvention.Winapi)]
        private static extern bool DLL_UnInitialize(IntPtr handleWildEngine);

        /// <summary>
        /// cMaxMatches goes in as the requested limit and comes back by ref as the count actually
        /// produced, which GetMatches uses as its loop bound.
        /// </summary>
        [DllImport("WildEngineDLL.dll", EntryPoint = "WildThingExtraction", CallingConvention = CallingConvention.Winapi)]
        private static extern IntPtr DLL_WildThingExtraction(byte[] pbWild, uint sizeWild, ref uint cMaxMatches, int iScoreMin, int iScoreMax, IntPtr handleWildEngine);

        [DllImport("WildEngineDLL.dll", EntryPoint = "GetWildThingPhraseLengthAtIndex", CallingConvention = CallingConvention.Winapi)]
        private static extern void DLL_GetWildThingPhraseLengthAtIndex(IntPtr phrases, int index, ref int lenPhrase);

        [DllImport("WildEngineDLL.dll", EntryPoint = "GetWildThingPhraseAtIndex", CallingConvention = CallingConvention.Winapi)]
        private static extern void DLL_GetWildThingPhraseAtIndex(IntPtr phrases, int index, ref int score, byte[] bytePhrase);

        [DllImport("WildEngineDLL.dll", EntryPoint = "WildThingExtractionDelete", CallingConvention = CallingConvention.Winapi)]
        private static extern void DLL_WildThingExtractionDelete(IntPtr phrases);


        public WildEngine() { }



        /// <summary>
        /// Returns false when the native call yields a null handle. The field is still overwritten
        /// with that zero.
        /// </summary>
        public bool Initialize(string filepath)
        {
            handleWildEngine = DLL_Initialize(filepath);

            if (handleWildEngine == IntPtr.Zero)
            {

                return false;
            }
            return true;
        }

        /// <summary>
        /// Zeroing the field after release keeps later calls from reusing the released handle
        /// value.
        /// </summary>
        public void UnInitialize()
        {

            DLL_UnInitialize(handleWildEngine);

            handleWildEngine = IntPtr.Zero;
        }

        public List<AutoMatch> GetMatches(string strWild, uint cMaxMatches)
        {
            // Forwards -1 for both score bounds, as the overload below passes them unchanged to
            // the native extraction.
            return GetMatches(strWild, cMaxMatches, -1, -1);
        }

        public List<AutoMatch> GetMatches(string strWild, uint cMaxMatches, int iScoreMin, int iScoreMax)
        {
            // The request is copied into a local because the native call overwrites it by ref with
            // the result count.
            uint numMatches = cMaxMatches;
            List<AutoMatch> matches = new List<AutoMatch>();
            // The byte length, not the character count, is passed on, so "café" sends 5 bytes, not
            // 4.
            byte[] bytes = Encoding.UTF8.GetBytes(strWild);
            IntPtr phrases = DLL_WildThingExtraction(bytes, (uint)bytes.Length, ref numMatches, iScoreMin, iScoreMax, this.handleWildEngine);

            if (!phrases.Equals(IntPtr.Zero) && (numMatches > 0))
            {
                for (int i = 0; i < numMatches; i++)
                {
                    int lenPhrase = 0;
                    int score = 0;
                    // Each phrase is read in two calls: the length sizes the buffer, and the
                    // second call fills it and sets the score.
                    DLL_GetWildThingPhraseLengthAtIndex(phrases, i, ref lenPhrase);
                    byte[] bytePhrase = new byte[lenPhrase];
                    DLL_GetWildThingPhraseAtIndex(phrases, i, ref score, bytePhrase);
                    AutoMatch match = new AutoMatch();
                    match.Score = score;
                    match.Text = Encoding.UTF8.GetString(bytePhrase, 0, lenPhrase);
                    matches.Add(match);
                }
                // The result block is freed only inside this branch, after every phrase has been
                // copied into managed strings.
                DLL_WildThingExtractionDelete(phrases);
            }
            return matches;
        }
    }
}
