/*
 * Reads a word-frequency text file, one word and frequency per line, into a list of entries whose
 * Id equals their list position. Each line is trimmed, split at its last tab or else its last
 * space, filtered by minFrequency, lowercased with the lt-LT culture and merged with earlier lines
 * of the same lowercased word by adding frequencies. LoadFromTextFileValidated does the same but
 * first passes each new word to WordAnalyzer.AnalyzeSingleWord with the given runtime, drops it
 * when no analysis comes back and prints progress to the console.
 */
namespace SpellChecker
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;

    public static class WordFreqTextLoader
    {
        /// <summary>
        /// Example: lines "Namas 5" and "namas\t3" give one entry namas with Frequency 8.
        /// minFrequency is tested per line, not on the sum, so two lines of 3 with minFrequency 5
        /// add nothing.
        /// </summary>
        public static List<WordFreqEntry> LoadFromTextFile(string path, int minFrequency)
        {
            var result = new List<WordFreqEntry>();
            // Maps each word to its position in result, so a duplicate is found in constant time
            // and updated in place; ordinal comparison is enough because words are already
            // lowercased.
            var index = new Dictionary<string, int>(StringComparer.Ordinal);
            CultureInfo ci = new CultureInfo("lt-LT");

            using (StreamReader sr = new StreamReader(path))
            {
                string line;
                // nextId always equals result.Count, which is why it serves both as the entry Id
                // and as the list index stored for duplicates.
                int nextId = 0;

                while ((line = sr.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0)
                        continue;

                    // gali būti TAB arba bent vienas tarpas
                    int sep = line.LastIndexOf('\t');
                    // Using the last separator keeps inner spaces in the word, so "a b 12" yields
                    // word "a b" with 12; with a tab present, "a b\t7" splits only at the tab.
                    if (sep < 0)
                        sep = line.LastIndexOf(' ');

                    // Skips lines with no separator, one at position 0, or one as the last
                    // character, since the word or the frequency would then be empty.
                    if (sep <= 0 || sep >= line.Length - 1)
                        continue;

                    string word = line.Substring(0, sep).Trim();
                    string freqText = line.Substring(sep + 1).Trim();

                    int freq;
                    // Lines whose last field is not a whole number, such as a decimal, are skipped
                    // without notice.
                    if (!int.TryParse(freqText, out freq))
                        continue;

                    if (freq < minFrequency)
                        continue;

                    if (string.IsNullOrWhiteSpace(word))
                        continue;

                    // Lowercasing comes after the frequency filter and before the duplicate
                    // lookup, so differently cased forms add into one entry.
                    word = word.ToLower(ci);
                    if (word.Length == 0)
                        continue;

                    int existingIndex;
                    if (index.TryGetValue(word, out existingIndex))
                    {
                        // tas pats žodis jau buvo: sudedam dažnius
                        result[existingIndex].Frequency += freq;
                    }
                    else
                    {
                        // Length is taken from the lowercased word when the entry is first
                        // created.
                        var entry = new WordFreqEntry
                        {
                            Id = nextId,
                            Word = word,
                            Frequency = freq,
                            Length = word.Length
                        };

                        result.Add(entry);
                        index[word] = nextId;
                        nextId++;
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Load lemma dictionary from text and keep only words that pass WordAnalyzer.
        /// This prevents invalid entries like "gera5" from becoming a "word" in the trie.
        /// </summary>
        public static List<WordFreqEntry> LoadFromTextFileValidated(
            string path,
            int minFrequency,
            DictionaryRuntime runtime)
        {
            var result = new List<WordFreqEntry>();
            var index = new Dictionary<string, int>(StringComparer.Ordinal);
            CultureInfo ci = new CultureInfo("lt-LT");

            int lineNo = 0;
            int accepted = 0;
            int skippedInvalid = 0;

            using (StreamReader sr = new StreamReader(path))
            {
                string line;
                int nextId = 0;

                while ((line = sr.ReadLine()) != null)
                {
                    lineNo++;
                    line = line.Trim();
                    if (line.Length == 0)
                        continue;

                    int sep = line.LastIndexOf('\t');
                    if (sep < 0)
                        sep = line.LastIndexOf(' ');

                    if (sep <= 0 || sep >= line.Length - 1)
                        continue;

                    string word = line.Substring(0, sep).Trim();
                    string freqText = line.Substring(sep + 1).Trim();

                    if (!int.TryParse(freqText, out int freq))
                        continue;
                    if (freq < minFrequency)
                        continue;
                    if (string.IsNullOrWhiteSpace(word))
                        continue;

                    word = word.ToLower(ci);
                    if (word.Length == 0)
                        continue;

                    // Only a word's first accepted occurrence is analyzed; later lines of the same
                    // word just add frequency.
                    if (index.TryGetValue(word, out int existingIndex))
                    {
                        result[existingIndex].Frequency += freq;
                    }
                    else
                    {
                        // --- LEMMA VALIDATION ---
                        // Čia svarbiausia: nepraleisk "gera5", "ožtarp." ir pan.
                        var ans = WordAnalyzer.AnalyzeSingleWord(word, runtime);
                        // A rejected word never enters index, so every later line with that word
                        // is analyzed again and counted again in skippedInvalid.
                        if (ans == null || ans.Count == 0)
                        {
                            skippedInvalid++;
                            continue;
                        }

                        var entry = new WordFreqEntry
                        {
                            Id = nextId,
                            Word = word,
                            Frequency = freq,
                            Length = word.Length
                        };

                        result.Add(entry);
                        index[word] = nextId;
                        nextId++;
                        accepted++;

                        // Progress prints only when a line whose number is a multiple of 50000
                        // adds a new word; lineNo counts every line read, including blank and
                        // skipped ones.
                        if (lineNo % 50000 == 0)
                            Console.WriteLine($"Processed: {lineNo}, accepted: {accepted}, skippedInvalid: {skippedInvalid}");
                    }
                }
            }

            return result;
        }
    }
}
