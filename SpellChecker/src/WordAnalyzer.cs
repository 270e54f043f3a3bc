/*
 * Turns raw words into morphological analyses by splitting each one into a known prefix, a root
 * and an ending found in a DictionaryRuntime. It also works the other way, building word forms
 * from a prefix number, a root id and a form number, and it reads and writes small versioned
 * binary word lists. AnalyzeWords trims and de-duplicates its input, then calls AnalyzeSingleWord.
 * That method gathers candidate rows through AddMatchesForWordPart, fills them in with
 * AttachBendratysOnly and AttachKlausimai, and keeps only the rows IsAllowed accepts. When no row
 * survives, it builds surname analyses from fixed suffix tables. GetWordsByForm runs its rows
 * through the same attach-then-filter steps. SyntaxGraph holds nodes, clauses and de-duplicated
 * edges.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SpellChecker
{
 /// <summary>
 /// Writes a list as a version-1 header, then the record count, then one fixed-order record per
 /// entry; File.Create overwrites any existing file at the path.
 /// </summary>
 public static class SuggestionWordBinaryWriter
 {
  public static void Save(string path, List<SuggestionWordEntry> words)
  {
   using (FileStream fs = File.Create(path))
   using (BinaryWriter bw = new BinaryWriter(fs, Encoding.UTF8))
   {
    // The leading Int32 version is followed by an Int32 count, matching the header layout
    // WordFreqBinaryReader checks for its own format.
    bw.Write(1);
    bw.Write(words.Count);

    for (int i = 0; i < words.Count; i++)
    {
     SuggestionWordEntry x = words[i];

     bw.Write(x.Id);
     // Null strings are written as empty strings, so a reader of this format gets "" back and
     // never null.
     bw.Write(x.Word ?? "");
     bw.Write(x.Normalized ?? "");
     bw.Write(x.Frequency);
     bw.Write(x.MorphologyMatch);
    }
   }
  }
 }

 /// <summary>
 /// One token position in a syntax graph, carrying its candidate analyses and the clause it belongs
 /// to.
 /// </summary>
 internal sealed class SyntaxNode
 {
  public int Index { get; set; }
  public ContextToken Token { get; set; }
  public ClauseInfo Clause { get; set; }
  public List<WordMetadata> Analyses { get; set; } = new List<WordMetadata>();

  public string Text
  {
   get { return Token == null ? "" : (Token.Text ?? ""); }
  }

  public string NormalizedText
  {
   // Falls back to the raw text when the token has no normalized form, and to "" when there is no
   // token.
   get { return Token == null ? "" : (Token.NormalizedText ?? Text ?? ""); }
  }

  public bool IsWord
  {
   get { return Token != null && Token.IsWord; }
  }
 }

 /// <summary>
 /// A typed, scored link between two nodes that records which analysis of each node the link relies
 /// on.
 /// </summary>
 internal sealed class SyntaxEdge
 {
  public SyntaxEdgeType Type { get; set; }
  public SyntaxNode Source { get; set; }
  public SyntaxNode Target { get; set; }
  public WordMetadata SourceAnalysis { get; set; }
  public WordMetadata TargetAnalysis { get; set; }
  public int Score { get; set; }
  public string Reason { get; set; }
 }

 /// <summary>
 /// A clause covers the token range Start..End, inclusive at both ends.
 /// </summary>
 internal sealed class ClauseInfo
 {
  public int Index { get; set; }
  public int Start { get; set; }
  public int End { get; set; }
  public List<SyntaxNode> Nodes { get; set; } = new List<SyntaxNode>();
  public List<SyntaxNode> FiniteVerbs { get; set; } = new List<SyntaxNode>();
  public List<SyntaxNode> Infinitives { get; set; } = new List<SyntaxNode>();

  /// <summary>
  /// Both bounds are inclusive, so a clause with Start 3 and End 5 contains tokens 3, 4 and 5.
  /// </summary>
  public bool Contains(int tokenIndex)
  {
   return tokenIndex >= Start && tokenIndex <= End;
  }
 }

 /// <summary>
 /// Stores nodes, clauses and edges; edges can only be added through AddEdge, which skips
 /// duplicates.
 /// </summary>
 internal sealed class SyntaxGraph
 {
  private readonly List<SyntaxEdge> _edges = new List<SyntaxEdge>();

  public List<SyntaxNode> Nodes { get; set; } = new List<SyntaxNode>();
  public List<ClauseInfo> Clauses { get; set; } = new List<ClauseInfo>();

  /// <summary>
  /// Exposes the internal list read-only, so callers cannot bypass the duplicate check in AddEdge.
  /// </summary>
  public IReadOnlyList<SyntaxEdge> Edges { get { return _edges; } }

  /// <summary>
  /// Returns null instead of throwing when the index is outside the node list.
  /// </summary>
  public SyntaxNode GetNode(int index)
  {
   if (index < 0 || index >= Nodes.Count)
    return null;

   return Nodes[index];
  }

  public void AddEdge(
   SyntaxEdgeType type,
   SyntaxNode source,
   SyntaxNode target,
   WordMetadata sourceAnalysis,
   WordMetadata targetAnalysis,
   int score,
   string reason)
  {
   // Edges with a missing endpoint are silently dropped.
   if (source == null || target == null)
    return;

   // An edge counts as a duplicate when its type matches, it has the same node objects by
   // reference, and both analyses have equal keys. The first edge added wins, so a later duplicate
   // with a different score or reason is ignored. The check scans every existing edge, so adding
   // is linear in the edge count.
   bool exists =
    _edges.Any(e =>
     e.Type == type &&
     object.ReferenceEquals(e.Source, source) &&
     object.ReferenceEquals(e.Target, target) &&
     SameAnalysisKey(e.SourceAnalysis, sourceAnalysis) &&
     SameAnalysisKey(e.TargetAnalysis, targetAnalysis));

   if (exists)
    return;

   _edges.Add(
    new SyntaxEdge
    {
     Type = type,
     Source = source,
     Target = target,
     SourceAnalysis = sourceAnalysis,
     TargetAnalysis = targetAnalysis,
     Score = score,
     Reason = reason ?? ""
    });
  }

  /// <summary>
  /// Two analyses match when they are the same object, or when they agree on Id, Fnr, Fid,
  /// Linksnis, Gim, Dgs and Asmenuote; two nulls match, and a null never matches a non-null.
  /// </summary>
  private static bool SameAnalysisKey(WordMetadata a, WordMetadata b)
  {
   if (object.ReferenceEquals(a, b))
    return true;

   if (a == null || b == null)
    return false;

   // Fields outside this set, such as the prefix or the ending text, are not compared, so two
   // distinct rows that agree on these fields count as the same key.
   return
    a.Id == b.Id &&
    a.Fnr == b.Fnr &&
    a.Fid == b.Fid &&
    a.Linksnis == b.Linksnis &&
    a.Gim == b.Gim &&
    a.Dgs == b.Dgs &&
    a.Asmenuote == b.Asmenuote;
  }

  /// <summary>
  /// Matches edges by the node's Index value rather than by reference, and rescans all edges on
  /// each call.
  /// </summary>
  public IEnumerable<SyntaxEdge> Incoming(int nodeIndex)
  {
   return _edges.Where(e => e.Target != null && e.Target.Index == nodeIndex);
  }

  public IEnumerable<SyntaxEdge> Outgoing(int nodeIndex)
  {
   return _edges.Where(e => e.Source != null && e.Source.Index == nodeIndex);
  }

  /// <summary>
  /// An edge whose source and target are both this node is returned once.
  /// </summary>
  public IEnumerable<SyntaxEdge> Around(int nodeIndex)
  {
   return _edges.Where(e =>
    (e.Source != null && e.Source.Index == nodeIndex) ||
    (e.Target != null && e.Target.Index == nodeIndex));
  }
 }

 public static class WordAnalyzer
 {
  /// <summary>
  /// A surname suffix is tried only if at least this many characters remain in the stem after the
  /// suffix is removed.
  /// </summary>
  private const int MinSurnameStemLength = 3;

  /// <summary>
  /// Stem endings checked case-insensitively by the masculine gates; the feminine gate also accepts
  /// them.
  /// </summary>
  private static readonly string[] _masculineSurnameMarkers =
   { "ausk", "insk", "eck", "ūn", "ėn", "ait", "evič", "avič", "en" };

  /// <summary>
  /// Extra stem endings that only the feminine paradigm's gate accepts.
  /// </summary>
  private static readonly string[] _feminineOnlySurnameMarkers =
   { "ien", "yt", "ut", "iūt", "uvien" };

  // Surname declension paradigms with their preconditions.
  // Gim: 1 = masculine, 2 = feminine.
  private static readonly string[] _kasKlausimaiByLinksnis =
   { null, "kas", "ko", "kam", "ką", "kuo", "kame" };

  /// <summary>
  /// Each paradigm lists six singular and six plural suffixes and may have a stem gate; a null gate
  /// accepts any stem. The negative first value becomes the synthetic FId and Fid of the rows the
  /// paradigm produces.
  /// </summary>
  private static readonly SurnameParadigm[] _surnameParadigms =
  {
   new SurnameParadigm(
    -9001, 1, // M
    BuildEndingRules(
     new[] { "as", "o", "ui", "ą", "u", "e" },
     new[] { "ai", "ų", "ams", "us", "ais", "uose" }),
    IsMasculineMarkerStem),

   new SurnameParadigm(
    -9002, 1, // M
    BuildEndingRules(
     new[] { "is", "io", "iui", "į", "iu", "yje" },
     new[] { "iai", "ių", "iams", "ius", "iais", "iuose" }),
    IsMasculineMarkerStem),

   new SurnameParadigm(
    -9003, 1, // M: no stem gate
    BuildEndingRules(
     new[] { "ys", "io", "iui", "į", "iu", "yje" },
     new[] { "iai", "ių", "iams", "ius", "iais", "iuose" }),
    null),

   new SurnameParadigm(
    -9004, 1, // M
    BuildEndingRules(
     new[] { "ius", "iaus", "iui", "ių", "iumi", "iuje" },
     new[] { "iai", "ių", "iams", "ius", "iais", "iuose" }),
    IsMasculineMarkerStem),

   new SurnameParadigm(
    -9005, 1, // M
    BuildEndingRules(
     new[] { "us", "aus", "ui", "ų", "umi", "uje" },
     new[] { "ūs", "ų", "ums", "us", "umis", "uose" }),
    IsUsParadigmStem),

   new SurnameParadigm(
    -9006, 2, // F
    BuildEndingRules(
     new[] { "ė", "ės", "ei", "ę", "e", "ėje" },
     new[] { "ės", "ių", "ėms", "es", "ėmis", "ėse" }),
    IsFeminineParadigmStem)
  };

  /// <summary>
  /// Case-insensitive ordinal suffix test; it returns true on the first marker that matches.
  /// </summary>
  private static bool EndsWithAnyMarker(string stem, string[] markers)
  {
   for (int i = 0; i < markers.Length; i++)
    if (stem.EndsWith(markers[i], StringComparison.OrdinalIgnoreCase))
     return true;
   return false;
  }

  private static bool IsMasculineMarkerStem(string stem)
  {
   return EndsWithAnyMarker(stem, _masculineSurnameMarkers);
  }

  /// <summary>
  /// Accepts stems whose last character is 'k' or 'K'; an empty stem is rejected.
  /// </summary>
  private static bool IsUsParadigmStem(string stem)
  {
   return stem.Length > 0 &&
    (stem[stem.Length - 1] == 'k' || stem[stem.Length - 1] == 'K');
  }

  /// <summary>
  /// The feminine gate is the union of three tests: the masculine markers, the feminine-only
  /// markers and the k-ending test.
  /// </summary>
  private static bool IsFeminineParadigmStem(string stem)
  {
   return IsMasculineMarkerStem(stem) ||
    EndsWithAnyMarker(stem, _feminineOnlySurnameMarkers) ||
    IsUsParadigmStem(stem);
  }

  /// <summary>
  /// Singular suffix i gets Linksnis i+1 and Dgs 1, and plural suffix i gets Linksnis i+1 and Dgs
  /// 2; for example, "uose" at plural index 5 becomes Linksnis 6, Dgs 2.
  /// </summary>
  private static SurnameEndingRule[] BuildEndingRules(
   string[] singular, string[] plural)
  {
   SurnameEndingRule[] rules =
    new SurnameEndingRule[singular.Length + plural.Length];
   for (int i = 0; i < singular.Length; i++)
    rules[i] = new SurnameEndingRule(singular[i], i + 1, 1);
   for (int i = 0; i < plural.Length; i++)
    rules[singular.Length + i] = new SurnameEndingRule(plural[i], i + 1, 2);
   return rules;
  }

  /// <summary>
  /// Produces one row for every paradigm rule whose suffix ends the word, whose stem is long enough
  /// and whose gate accepts the stem, so one word can give several rows. Example: "Zaitio" matches
  /// "io" in the second paradigm, because stem "Zait" ends in "ait", and also in the ungated third
  /// paradigm, giving two rows that differ only in FId.
  /// </summary>
  private static List<WordMetadata> TrySynthesizeCapitalizedProperNounAnalyses(
   string word)
  {
   List<WordMetadata> results = new List<WordMetadata>();

   // Words shorter than four characters, or not starting with an uppercase letter, give an empty
   // list.
   if (string.IsNullOrEmpty(word) || word.Length < 4)
    return results;

   if (!char.IsUpper(word[0]))
    return results;

   // Every row made for this word shares one negative Id derived from the lowercased word.
   int synthId = StableHash(word);

   foreach (SurnameParadigm paradigm in _surnameParadigms)
   {
    foreach (SurnameEndingRule rule in paradigm.Rules)
    {
     if (word.Length - rule.Suffix.Length < MinSurnameStemLength)
      continue;

     if (!word.EndsWith(
      rule.Suffix, StringComparison.OrdinalIgnoreCase))
      continue;

     string stem = word.Substring(
      0, word.Length - rule.Suffix.Length);

     if (paradigm.StemGate != null && !paradigm.StemGate(stem))
      continue;

     // Keeps the word's own casing of the suffix, since the rule suffix was matched ignoring case.
     string actualSuffix = word.Substring(
      word.Length - rule.Suffix.Length);

     WordMetadata synth = new WordMetadata();
     synth.OriginalWord = word;
     synth.Priesd = "";
     synth.PrNr = VerbRequirementEntry.NoPrefixPrNr;
     synth.Saknis = stem;
     synth.FId = paradigm.SyntheticFid;
     synth.Id = synthId;
     synth.Gal = actualSuffix;
     synth.Fid = paradigm.SyntheticFid;
     // Maps number and case to 800..811: Dgs 2 and Linksnis 3 give 800 + 6 + 2 = 808.
     synth.Fnr = 800 + (rule.Dgs - 1) * 6 + (rule.Linksnis - 1);
     synth.Klausimas = _kasKlausimaiByLinksnis[rule.Linksnis];
     synth.Gim = paradigm.Gim;
     synth.Dgs = rule.Dgs; // 1=vienaskaita, 2=daugiskaita
     synth.Linksnis = rule.Linksnis;
     synth.Klausimai = new HashSet<string>(
      StringComparer.OrdinalIgnoreCase);
     if (!string.IsNullOrWhiteSpace(synth.Klausimas))
      synth.Klausimai.Add(synth.Klausimas);

     results.Add(synth);
    }
   }

   return results;
  }

  /// <summary>
  /// FNV-1a 32-bit hash of the lowercased text, so words that differ only in case get the same
  /// value.
  /// </summary>
  private static int StableHash(string text)
  {
   unchecked
   {
    uint h = 2166136261;
    string low = text.ToLowerInvariant();
    for (int i = 0; i < low.Length; i++)
    {
     h ^= (uint)low[i];
     h *= 16777619;
    }
    // Folds the hash into the range -2000000000..-1, so the result is always negative.
    return -1 - (int)(h % 2000000000U);
   }
  }

  /// <summary>
  /// One suffix together with the case and number it marks.
  /// </summary>
  private sealed class SurnameEndingRule
  {
   public readonly string Suffix;
   public readonly int Linksnis;
   public readonly int Dgs;

   public SurnameEndingRule(string suffix, int linksnis, int dgs)
   {
    Suffix = suffix;
    Linksnis = linksnis;
    Dgs = dgs;
   }
  }

  private sealed class SurnameParadigm
  {
   public readonly int SyntheticFid;
   public readonly int Gim;
   public readonly SurnameEndingRule[] Rules;
   /// <summary>
   /// Optional predicate on the stem left after the suffix is removed; null means no check.
   /// </summary>
   public readonly Func<string, bool> StemGate;

   public SurnameParadigm(
    int syntheticFid,
    int gim,
    SurnameEndingRule[] rules,
    Func<string, bool> stemGate)
   {
    SyntheticFid = syntheticFid;
    Gim = gim;
    Rules = rules;
    StemGate = stemGate;
   }
  }
  /// <summary>
  /// Keys are trimmed words; blank entries are skipped. Repeats are analyzed once, with ordinal,
  /// case-sensitive comparison, so "Word" and "word" are analyzed separately.
  /// </summary>
  public static Dictionary<string, List<WordMetadata>> AnalyzeWords(
   IEnumerable<string> words,
   DictionaryRuntime rt)
  {
   Dictionary<string, List<WordMetadata>> result =
    new Dictionary<string, List<WordMetadata>>();

   HashSet<string> seen = new HashSet<string>();

   foreach (string w in words)
   {
    if (string.IsNullOrWhiteSpace(w))
     continue;

    string word = w.Trim();

    if (word.Length == 0)
     continue;

    if (seen.Contains(word))
     continue;

    seen.Add(word);

    List<WordMetadata> analyzed = AnalyzeSingleWord(word, rt);
    result[word] = analyzed;
   }

   return result;
  }

  /// <summary>
  /// Requires a non-null runtime. Unprefixed splits are tried first, then every prefix whose text
  /// starts the word, with case-sensitive matching; each such prefix adds its own candidates. Rows
  /// are then filled in and filtered. Blank input returns an empty list.
  /// </summary>
  public static List<WordMetadata> AnalyzeSingleWord(
   string word,
   DictionaryRuntime rt)
  {
   List<WordMetadata> results = new List<WordMetadata>();
   List<WordMetadata> cleanResults = new List<WordMetadata>();

   if (string.IsNullOrWhiteSpace(word))
    return cleanResults;

   word = word.Trim();

   // First: no prefix.
   AddMatchesForWordPart(results, rt, word, "", VerbRequirementEntry.NoPrefixPrNr, word);

   // Then: try known prefixes, excluding the no-prefix entry.
   for (int p = 0; p < rt.Prefixes.Count; p++)
   {
    PrefixEntry pr = rt.Prefixes[p];
    if (pr == null)
     continue;

    if (pr.PrNr == VerbRequirementEntry.NoPrefixPrNr)
     continue;

    // The prefix entry with the no-prefix number and any empty prefix text are skipped, because
    // the unprefixed pass above already covers them.
    if (string.IsNullOrEmpty(pr.Pr))
     continue;

    if (!word.StartsWith(pr.Pr, StringComparison.Ordinal))
     continue;

    string rest = word.Substring(pr.Pr.Length);
    AddMatchesForWordPart(results, rt, rest, pr.Pr, pr.PrNr, word);
   }

   // Attach metadata and keep only allowed rows.
   for (int i = 0; i < results.Count; i++)
   {
    WordMetadata row = results[i];

    AttachBendratysOnly(row, rt);
    AttachKlausimai(row, rt);

    if (IsAllowed(row, rt))
     cleanResults.Add(row);
   }

   // Synthesized surname rows are used only when no dictionary row survives, and they do not go
   // through AttachKlausimai or IsAllowed.
   if (cleanResults.Count == 0)
    cleanResults.AddRange(TrySynthesizeCapitalizedProperNounAnalyses(word));

   return cleanResults;
  }

  /// <summary>
  /// Tries every split point from 0 to the length, so both the root and the ending may be empty;
  /// "namas" yields six splits, from ""+"namas" to "namas"+"". A root and an ending combine only
  /// when their FId values are equal, and every such pair adds one row.
  /// </summary>
  private static void AddMatchesForWordPart(
   List<WordMetadata> results,
   DictionaryRuntime rt,
   string textWithoutPrefix,
   string prefixText,
   int prefixNr,
   string originalWord)
  {
   int length = textWithoutPrefix.Length;

   for (int split = 0; split <= length; split++)
   {
    string rootPart = textWithoutPrefix.Substring(0, split);
    string endingPart = textWithoutPrefix.Substring(split);

    // Both halves are normalized before lookup, but the row keeps the stored dictionary spelling
    // of the root and the ending.
    string rootKey = DictionaryRuntime.NormalizeWord(rootPart);
    string endingKey = DictionaryRuntime.NormalizeWord(endingPart);

    List<SaknisEntry> roots;
    List<GaluneEntry> endings;

    if (!rt.RootsByNormalizedText.TryGetValue(rootKey, out roots))
     continue;

    if (!rt.EndingsByText.TryGetValue(endingKey, out endings))
     continue;

    for (int r = 0; r < roots.Count; r++)
    {
     SaknisEntry root = roots[r];

     for (int g = 0; g < endings.Count; g++)
     {
      GaluneEntry gal = endings[g];

      if (root.FId != gal.FId)
       continue;

      WordMetadata row = new WordMetadata();
      row.OriginalWord = originalWord;

      row.Priesd = prefixText;
      row.PrNr = prefixNr;

      row.Saknis = root.Saknis;
      row.FId = root.FId;
      row.Id = root.Id;
      row.S1 = root.S1;
      row.S2 = root.S2;
      row.S3 = root.S3;

      row.Gal = gal.Gal;
      row.Fid = gal.FId;
      row.Fnr = gal.FNr;
      row.Zodis = gal.Zodis;
      row.Klausimas = gal.Klausimas;
      row.Sangr = gal.Sangr;
      row.KlNr = gal.KlNr;
      row.Gim = gal.Gim;
      row.Dgs = gal.Dgs;
      row.Linksnis = gal.Linksnis;
      row.Asmenuote = gal.Asmenuote;
      row.Valdo = gal.Valdo;

      row.YV1 = gal.YV1;
      row.YV2 = gal.YV2;
      row.Sudaro = gal.Sudaro;
      row.Grupe = gal.Grupe;

      // Creates the question set when the new row has none, using case-insensitive comparison.
      if (row.Klausimai == null)
      {
       row.Klausimai = new HashSet<string>(
        StringComparer.OrdinalIgnoreCase);
      }

      if (!string.IsNullOrWhiteSpace(row.Klausimas))
      {
       row.Klausimai.Add(row.Klausimas);
      }

      results.Add(row);
     }
    }
   }
  }

  /// <summary>
  /// Builds forms from a prefix number, a root id and a form number, optionally narrowed to one
  /// ending text. It returns an empty list when the runtime is null or any lookup fails. Each
  /// ending found yields one row, which gets the same attach and IsAllowed filtering as analysed
  /// words.
  /// </summary>
  public static List<WordMetadata> GetWordsByForm(
   int prNr,
   int id,
   int fNr,
   DictionaryRuntime rt,
   string galune = null)
  {
   List<WordMetadata> results = new List<WordMetadata>();

   if (rt == null)
   {
    return results;
   }

   PrefixEntry prefix = null;
   // Takes the first prefix entry with the requested number.
   for (int i = 0; i < rt.Prefixes.Count; i++)
   {
    PrefixEntry current = rt.Prefixes[i];
    if (current != null && current.PrNr == prNr)
    {
     prefix = current;
     break;
    }
   }

   if (prefix == null)
   {
    return results;
   }

   SaknisEntry root = FindRootById(rt, id);
   if (root == null)
   {
    return results;
   }

   List<GaluneEntry> endings = FindEndings(rt, root.FId, fNr, galune);
   if (endings.Count == 0)
   {
    return results;
   }

   for (int i = 0; i < endings.Count; i++)
   {
    GaluneEntry gal = endings[i];

    if (gal == null)
    {
     continue;
    }

    WordMetadata row = new WordMetadata();
    // The surface form is the prefix, root and ending concatenated.
    row.OriginalWord = prefix.Pr + root.Saknis + gal.Gal;

    row.Priesd = prefix.Pr ?? "";
    row.PrNr = prefix.PrNr;

    row.Saknis = root.Saknis;
    row.FId = root.FId;
    row.Id = root.Id;
    row.S1 = root.S1;
    row.S2 = root.S2;
    row.S3 = root.S3;

    row.Gal = gal.Gal;
    row.Fid = gal.FId;
    row.Fnr = gal.FNr;
    row.Zodis = gal.Zodis;
    row.Klausimas = gal.Klausimas;
    row.Sangr = gal.Sangr;
    row.KlNr = gal.KlNr;
    row.Gim = gal.Gim;
    row.Dgs = gal.Dgs;
    row.Linksnis = gal.Linksnis;
    row.Asmenuote = gal.Asmenuote;
    row.Valdo = gal.Valdo;

    row.YV1 = gal.YV1;
    row.YV2 = gal.YV2;
    row.Sudaro = gal.Sudaro;
    row.Grupe = gal.Grupe;

    if (row.Klausimai == null)
    {
     row.Klausimai = new HashSet<string>(
      StringComparer.OrdinalIgnoreCase);
    }

    if (!string.IsNullOrWhiteSpace(row.Klausimas))
    {
     row.Klausimai.Add(row.Klausimas);
    }

    AttachBendratysOnly(row, rt);
    AttachKlausimai(row, rt);

    if (IsAllowed(row, rt))
    {
     results.Add(row);
    }
   }

   return results;
  }

  /// <summary>
  /// Scans every root list in dictionary enumeration order and returns the first entry with the id;
  /// lookup cost grows with the whole root table.
  /// </summary>
  private static SaknisEntry FindRootById(DictionaryRuntime rt, int id)
  {
   if (rt == null || rt.RootsByNormalizedText == null)
   {
    return null;
   }

   foreach (var kvp in rt.RootsByNormalizedText)
   {
    List<SaknisEntry> list = kvp.Value;
    if (list == null)
    {
     continue;
    }

    for (int i = 0; i < list.Count; i++)
    {
     SaknisEntry entry = list[i];
     if (entry == null)
     {
      continue;
     }

     if (entry.Id == id)
     {
      return entry;
     }
    }
   }

   return null;
  }

  /// <summary>
  /// With an ending text given, only entries under that exact key are checked, with no
  /// normalization; otherwise every ending list is scanned. Entries must match both fId and fNr.
  /// </summary>
  private static List<GaluneEntry> FindEndings(
   DictionaryRuntime rt,
   int fId,
   int fNr,
   string galune = null)
  {
   List<GaluneEntry> results = new List<GaluneEntry>();

   if (rt == null || rt.EndingsByText == null)
   {
    return results;
   }

   if (!string.IsNullOrWhiteSpace(galune))
   {
    List<GaluneEntry> exact;
    if (!rt.EndingsByText.TryGetValue(galune, out exact))
    {
     return results;
    }

    for (int i = 0; i < exact.Count; i++)
    {
     GaluneEntry entry = exact[i];
     if (entry == null)
     {
      continue;
     }

     if (entry.FId == fId && entry.FNr == fNr)
     {
      results.Add(entry);
     }
    }

    return results;
   }

   foreach (var kvp in rt.EndingsByText)
   {
    List<GaluneEntry> list = kvp.Value;
    if (list == null)
    {
     continue;
    }

    for (int i = 0; i < list.Count; i++)
    {
     GaluneEntry entry = list[i];
     if (entry == null)
     {
      continue;
     }

     if (entry.FId == fId && entry.FNr == fNr)
     {
      results.Add(entry);
     }
    }
   }

   return results;
  }

  /// <summary>
  /// Sets both fields to the row's own PrNr and Id when that pair is in BendratysOnlySet, and
  /// clears them otherwise, so calling it again gives the same result.
  /// </summary>
  private static void AttachBendratysOnly(WordMetadata row, DictionaryRuntime rt)
  {
   string key = DictionaryRuntime.MakeBoKey(
    row.PrNr, row.Id);

   if (rt.BendratysOnlySet.Contains(key))
   {
    row.BoPrNr = row.PrNr;
    row.BoSaknisId = row.Id;
   }
   else
   {
    row.BoPrNr = null;
    row.BoSaknisId = null;
   }
  }

  /// <summary>
  /// Collects questions from the row's own Klausimas and from KlausimaiByFnr entries. Keys take the
  /// form "Fnr|Id|FId", with 0 as a wildcard, tried from most to least specific. For Fnr 12, Id 345
  /// and FId 6, the keys are "12|345|6", "12|0|6", "12|345|0" and "12|0|0".
  /// </summary>
  private static void AttachKlausimai(WordMetadata row, DictionaryRuntime rt)
  {
   if (row == null || rt == null)
    return;

   if (row.Klausimai == null)
    row.Klausimai = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

   if (!string.IsNullOrWhiteSpace(row.Klausimas))
    row.Klausimai.Add(row.Klausimas);

   if (rt.KlausimaiByFnr == null)
    return;

   List<KlausimasEntry> matches = new List<KlausimasEntry>();

   List<KlausimasEntry> entriesForKey;
   string key;

   // exact keyword word with FId
   key = row.Fnr.ToString() + "|" +
         row.Id.ToString() + "|" +
         row.FId.ToString();

   // When Id or FId is itself 0, some keys coincide and their entries are added twice; the set
   // removes the repeats.
   if (rt.KlausimaiByFnr.TryGetValue(key, out entriesForKey))
    matches.AddRange(entriesForKey);

   // Id=0 with FId
   key = row.Fnr.ToString() + "|0|" +
         row.FId.ToString();

   if (rt.KlausimaiByFnr.TryGetValue(key, out entriesForKey))
    matches.AddRange(entriesForKey);

   // exact keyword word with FId=0
   key = row.Fnr.ToString() + "|" +
         row.Id.ToString() + "|0";

   if (rt.KlausimaiByFnr.TryGetValue(key, out entriesForKey))
    matches.AddRange(entriesForKey);

   // Id=0 and FId=0
   key = row.Fnr.ToString() + "|0|0";

   if (rt.KlausimaiByFnr.TryGetValue(key, out entriesForKey))
    matches.AddRange(entriesForKey);

   for (int i = 0; i < matches.Count; i++)
   {
    KlausimasEntry k = matches[i];
    if (k == null)
     continue;

    // Each entry is checked again, so a non-zero SaknisId or FId on the entry must equal the row's
    // own value.
    if (k.SaknisId != 0 && k.SaknisId != row.Id)
     continue;

    if (k.FId != 0 && k.FId != row.FId)
     continue;

    if (!string.IsNullOrWhiteSpace(k.Klausimas))
     row.Klausimai.Add(k.Klausimas);
   }
  }

  /// <summary>
  /// Returns false as soon as any rejection rule matches, and true only when none do; the checks
  /// use fixed prefix numbers, root ids, FId ranges and ending texts. Example of the first rule: a
  /// row with FId 850 and a prefix number outside 53, 41, 222 and the no-prefix value is rejected.
  /// </summary>
  private static bool IsAllowed(
   WordMetadata r, DictionaryRuntime rt)
  {
   if ((r.PrNr != VerbRequirementEntry.NoPrefixPrNr && r.FId > 200 && (r.FId < 800 || r.FId >= 900))
    || (r.FId > 800 && r.FId < 900 && r.PrNr != 53
    && r.PrNr != 41 && r.PrNr != 222 && r.PrNr != VerbRequirementEntry.NoPrefixPrNr))
   {
    return false;
   }

   // Rows with Sangr 1 are only kept without a prefix.
   if (r.Sangr == 1 && r.PrNr != VerbRequirementEntry.NoPrefixPrNr)
   {
    return false;
   }

   // These prefix numbers need a root starting with lowercase 'b' or 'p', while the next group
   // forbids such a root.
   if (r.PrNr == 100 || r.PrNr == 106 || r.PrNr == 109)
   {
    if (!StartsWithBOrP(r.Saknis))
    {
     return false;
    }
   }

   if (r.PrNr == 101 || r.PrNr == 107 || r.PrNr == 31 || r.PrNr == 91
    || r.PrNr == 110 || r.PrNr == 108)
   {
    if (StartsWithBOrP(r.Saknis))
    {
     return false;
    }
   }

   if (r.PrNr == 38 || r.PrNr == 50 || r.PrNr == 75 || r.PrNr == 102)
   {
    if (StartsWithChar(r.Saknis, 't'))
    {
     return false;
    }
   }

   // From prefix number 112 upward, only rows with Sangr 0 are kept.
   if (r.PrNr >= 112 && r.Sangr != 0)
   {
    return false;
   }

   if ((r.PrNr == 111 || r.PrNr == 221) && r.Id != 29204 && r.Id != 87134)
   {
    return false;
   }

   // This and the next four blocks share one rule: unless Id is 2, the row needs FId 122 and an
   // ending starting with "e" or "ė".
   if (r.PrNr == 226 && r.Id != 2)
   {
    if (r.FId != 122 || (!StartsWithText(r.Gal, "e")
     && !StartsWithText(r.Gal, "ė")))
    {
     return false;
    }
   }

   if (r.PrNr == 235 && r.Id != 2)
   {
    if (r.FId != 122 || (!StartsWithText(r.Gal, "e")
     && !StartsWithText(r.Gal, "ė")))
    {
     return false;
    }
   }

   if (r.PrNr == 229 && r.Id != 2)
   {
    if (r.FId != 122 || (!StartsWithText(r.Gal, "e")
     && !StartsWithText(r.Gal, "ė")))
    {
     return false;
    }
   }

   if (r.PrNr == 230 && r.Id != 2)
   {
    if (r.FId != 122 || (!StartsWithText(r.Gal, "e")
     && !StartsWithText(r.Gal, "ė")))
    {
     return false;
    }
   }

   if (r.PrNr == 227 && r.Id != 2)
   {
    if (r.FId != 122 || (!StartsWithText(r.Gal, "e")
     && !StartsWithText(r.Gal, "ė")))
    {
     return false;
    }
   }

   if (r.PrNr == VerbRequirementEntry.NoPrefixPrNr && r.FId == 122 && string.Equals(r.Gal, "ėra", StringComparison.Ordinal))
    return false;

   if (r.PrNr == 232 || r.PrNr == 233 || r.PrNr == 234)
   {
    if (r.Id != 16588 && r.Id != 17627)
    {
     return false;
    }
   }

   if (r.PrNr == 236 && r.Id != 124173)
   {
    return false;
   }

   // These two roots are kept only when Sangr is 1 or the prefix ends in "si".
   if (r.Id == 124262 || r.Id == 124794)
   {
    if (r.Sangr != 1 && !EndsWithText(r.Priesd, "si"))
    {
     return false;
    }
   }

   // Rows with Fnr 449 are dropped when their prefix and root pair is in BendratysOnlySet.
   if (r.Fnr == 449
    && rt.BendratysOnlySet.Contains(
     DictionaryRuntime.MakeBoKey(r.PrNr, r.Id)))
   {
    return false;
   }

   // The frequency-zero key uses the prefix, root and ending as stored in the row, not the word
   // the caller typed.
   string originalForKey = r.Priesd + r.Saknis + r.Gal;
   if (rt.DaznisZeroSet.Contains(
    DictionaryRuntime.MakeDaznisKey(
     originalForKey, r.PrNr, r.Id, r.Fnr)))
   {
    return false;
   }

   return true;
  }

  /// <summary>
  /// Only lowercase 'b' and 'p' count; null or empty text gives false.
  /// </summary>
  private static bool StartsWithBOrP(string text)
  {
   if (string.IsNullOrEmpty(text))
   {
    return false;
   }

   char c = text[0];
   return c == 'b' || c == 'p';
  }

  private static bool StartsWithChar(string text, char c)
  {
   if (string.IsNullOrEmpty(text))
   {
    return false;
   }

   return text[0] == c;
  }

  private static bool StartsWithText(string text, string prefix)
  {
   if (text == null)
   {
    return false;
   }

   return text.StartsWith(prefix, StringComparison.Ordinal);
  }

  private static bool EndsWithText(string text, string suffix)
  {
   if (text == null)
   {
    return false;
   }

   return text.EndsWith(suffix, StringComparison.Ordinal);
  }

 }

 /// <summary>
 /// Reads the format WordFreqBinaryWriter produces: Int32 version 1, Int32 count, then Id,
 /// length-prefixed UTF-8 Word, Frequency and Length for each record.
 /// </summary>
 public static class WordFreqBinaryReader
 {
  public static List<WordFreqEntry> Load(string path)
  {
   List<WordFreqEntry> result = new List<WordFreqEntry>();

   using (FileStream fs = File.OpenRead(path))
   using (BinaryReader br = new BinaryReader(fs, Encoding.UTF8))
   {
    int version = br.ReadInt32();

    // Any version other than 1 throws before any record is read.
    if (version != 1)
    {
     throw new InvalidOperationException(
      "Unsupported word frequency binary version: " + version);
    }

    int count = br.ReadInt32();
    // The count sizes the list up front; a truncated file makes BinaryReader throw
    // EndOfStreamException partway through the loop.
    result = new List<WordFreqEntry>(count);

    for (int i = 0; i < count; i++)
    {
     WordFreqEntry e = new WordFreqEntry();

     e.Id = br.ReadInt32();
     e.Word = br.ReadString();
     e.Frequency = br.ReadInt32();
     e.Length = br.ReadInt32();

     result.Add(e);
    }
   }

   return result;
  }
 }

 /// <summary>
 /// Writes records in the field order WordFreqBinaryReader expects; any existing file is
 /// overwritten.
 /// </summary>
 public static class WordFreqBinaryWriter
 {
  public static void Save(
   string path,
   List<WordFreqEntry> words)
  {
   using (FileStream fs = File.Create(path))
   using (BinaryWriter bw = new BinaryWriter(fs, Encoding.UTF8))
   {
    bw.Write(1);
    bw.Write(words.Count);

    for (int i = 0; i < words.Count; i++)
    {
     WordFreqEntry x = words[i];

     bw.Write(x.Id);
     // Null words are written as "", so they load back as empty strings.
     bw.Write(x.Word ?? "");
     bw.Write(x.Frequency);
     bw.Write(x.Length);
    }
   }
  }
 }

 /// <summary>
 /// Loads a text frequency list, passing minFrequency to the loader, and saves the result in the
 /// binary format.
 /// </summary>
 public static class WordFreqExporter
 {
  public static void ExportTextToBinary(
   string textPath,
   string binaryPath,
   int minFrequency)
  {
   List<WordFreqEntry> words =
    WordFreqTextLoader.LoadFromTextFile(
     textPath,
     minFrequency);

   WordFreqBinaryWriter.Save(
    binaryPath,
    words);
  }

  /// <summary>
  /// Same as ExportTextToBinary, except that the runtime is passed to the validating loader.
  /// </summary>
  public static void ExportTextToBinaryValidated(
   string textPath,
   string binaryPath,
   int minFrequency,
   DictionaryRuntime runtime)
  {
   List<WordFreqEntry> words =
    WordFreqTextLoader.LoadFromTextFileValidated(
     textPath,
     minFrequency,
     runtime);

   WordFreqBinaryWriter.Save(
    binaryPath,
    words);
  }
 }
}
