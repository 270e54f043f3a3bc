/*
 * Turns loaded DictionaryData into lookup tables. Build keeps the raw lists by reference and
 * groups roots, endings, prefixes, questions and verb requirements into dictionaries keyed by text
 * or ids. It also fills string-keyed sets for infinitive-only pairs and zero-weight frequency
 * rows, which callers test through MakeBoKey and MakeDaznisKey, so the key format must match at
 * build and lookup time. Build writes SaknisNormalized back onto the root entries it receives, so
 * those objects are shared with the data.
 */
using System.Collections.Generic;

namespace SpellChecker
{
    /// <summary>
    /// Runtime žodyno indeksai — kuriami po binary load.
    /// </summary>
    public class DictionaryRuntime
    {
        public List<SaknisEntry> Saknys { get; set; }
        public List<PrefixEntry> Prefixes { get; set; }
        public List<GaluneEntry> Galunes { get; set; }
        public List<BendratysOnlyEntry> BendratysOnly { get; set; }
        public List<DaznisEntry> Daznis { get; set; }
        public List<KlausimasEntry> Klausimai { get; set; }
        /// <summary>v2: papildomi verbo reikalavimai.</summary>
        public List<VerbRequirementEntry> VerbRequirements { get; set; }
        /// <summary>
        /// Requirements are grouped by VeiksmId; null entries are left out here but remain in
        /// VerbRequirements.
        /// </summary>
        public Dictionary<int, List<VerbRequirementEntry>> VerbRequirementsByVerb { get; set; }

        /// <summary>Paieška pagal originalų šaknies tekstą (be normalizavimo).</summary>
        public Dictionary<string, List<SaknisEntry>> RootsByText { get; set; }

        /// <summary>Paieška pagal normalizuotą šaknį (mažosiomis raidėmis).</summary>
        public Dictionary<string, List<SaknisEntry>> RootsByNormalizedText { get; set; }

        /// <summary>Paieška pagal galūnės tekstą + konkrečios galūnės paieška pagal (FId, FNr).</summary>
        public Dictionary<string, List<GaluneEntry>> EndingsByText { get; set; }
        /// <summary>
        /// The outer key is FId and the inner key is FNr, with one ending per pair. EndingsAllByFId
        /// keeps every ending of an FId even when FNr repeats.
        /// </summary>
        public Dictionary<int, Dictionary<int, GaluneEntry>> EndingsByFIdFnr { get; set; }
        public Dictionary<int, List<GaluneEntry>> EndingsAllByFId { get; set; }

        public Dictionary<string, List<PrefixEntry>> PrefixesByText { get; set; }

        /// <summary>
        /// Holds "PrNr|SaknisId" keys built by MakeBoKey.
        /// </summary>
        public HashSet<string> BendratysOnlySet { get; set; }
        /// <summary>
        /// Holds MakeDaznisKey strings only for frequency rows whose Svoris is 0.
        /// </summary>
        public HashSet<string> DaznisZeroSet { get; set; }

        /// <summary>
        /// Klausimai pagal raktą "Fnr|SaknisId|FId" (tik įrašai su Fnr != 0).
        /// </summary>
        public Dictionary<string, List<KlausimasEntry>> KlausimaiByFnr;

        /// <summary>
        /// Saknys, Galunes, Prefixes and Klausimai must be non-null, because they are iterated
        /// without checks. BendratysOnly, Dazniai and VerbRequirements may be null.
        /// </summary>
        public static DictionaryRuntime Build(DictionaryData data)
        {
            var rt = new DictionaryRuntime();
            rt.Saknys = data.Saknys;
            rt.Prefixes = data.Prefixes;
            rt.Galunes = data.Galunes;
            rt.BendratysOnly = data.BendratysOnly;
            rt.Daznis = data.Dazniai;
            rt.Klausimai = data.Klausimai;

            // Paieškų indeksai
            rt.RootsByText = new Dictionary<string, List<SaknisEntry>>();
            rt.RootsByNormalizedText = new Dictionary<string, List<SaknisEntry>>();
            foreach (var r in data.Saknys)
            {
                // A value already set on the entry is kept. Otherwise it becomes the lt-LT
                // lower-case form, which is then the key for RootsByNormalizedText.
                if (r.SaknisNormalized == null) r.SaknisNormalized = NormalizeWord(r.Saknis);   // jei dar nenormalizuota

                List<SaknisEntry> rootsWithText;
                // Roots sharing the same text are collected in one list rather than overwriting
                // each other, so a lookup can return several entries.
                if (!rt.RootsByText.TryGetValue(r.Saknis, out rootsWithText))
                {
                    rootsWithText = new List<SaknisEntry>();
                    rt.RootsByText[r.Saknis] = rootsWithText;
                }
                rootsWithText.Add(r);

                List<SaknisEntry> rootsWithNormalizedText;
                if (!rt.RootsByNormalizedText.TryGetValue(r.SaknisNormalized, out rootsWithNormalizedText))
                {
                    rootsWithNormalizedText = new List<SaknisEntry>();
                    rt.RootsByNormalizedText[r.SaknisNormalized] = rootsWithNormalizedText;
                }
                rootsWithNormalizedText.Add(r);
            }

            rt.EndingsByText = new Dictionary<string, List<GaluneEntry>>();
            rt.EndingsByFIdFnr = new Dictionary<int, Dictionary<int, GaluneEntry>>();
            rt.EndingsAllByFId = new Dictionary<int, List<GaluneEntry>>();

            foreach (var g in data.Galunes)
            {
                List<GaluneEntry> endingsWithText;
                if (!rt.EndingsByText.TryGetValue(g.Gal, out endingsWithText))
                {
                    endingsWithText = new List<GaluneEntry>();
                    rt.EndingsByText[g.Gal] = endingsWithText;
                }
                endingsWithText.Add(g);

                Dictionary<int, GaluneEntry> map;
                if (!rt.EndingsByFIdFnr.TryGetValue(g.FId, out map))
                {
                    map = new Dictionary<int, GaluneEntry>();
                    rt.EndingsByFIdFnr[g.FId] = map;
                }
                // If two endings share FId and FNr, the later one in Galunes replaces the earlier
                // one in this map.
                rt.EndingsByFIdFnr[g.FId][g.FNr] = g;

                List<GaluneEntry> endingsOfFId;
                if (!rt.EndingsAllByFId.TryGetValue(g.FId, out endingsOfFId))
                {
                    endingsOfFId = new List<GaluneEntry>();
                    rt.EndingsAllByFId[g.FId] = endingsOfFId;
                }
                endingsOfFId.Add(g);
            }

            rt.PrefixesByText = new Dictionary<string, List<PrefixEntry>>();
            foreach (var p in data.Prefixes)
            {
                List<PrefixEntry> prefixesWithText;
                if (!rt.PrefixesByText.TryGetValue(p.Pr, out prefixesWithText))
                {
                    prefixesWithText = new List<PrefixEntry>();
                    rt.PrefixesByText[p.Pr] = prefixesWithText;
                }
                prefixesWithText.Add(p);
            }

            rt.BendratysOnlySet = new HashSet<string>();
            if (data.BendratysOnly != null)
            {
                foreach (var b in data.BendratysOnly)
                    rt.BendratysOnlySet.Add(MakeBoKey(b.PrNr, b.SaknisId));
            }

            rt.DaznisZeroSet = new HashSet<string>();
            if (data.Dazniai != null)
            {
                foreach (var d in data.Dazniai)
                {
                    // Only zero-weight rows are indexed, so a key is present only when a row with
                    // that exact word form and those ids has weight 0.
                    if (d.Svoris == 0)
                        rt.DaznisZeroSet.Add(MakeDaznisKey(d.Zodis, d.PrNr, d.SaknisId, d.Fnr));
                }
            }

            rt.KlausimaiByFnr = new Dictionary<string, List<KlausimasEntry>>();
            foreach (var k in data.Klausimai)
            {
                // Null entries and those with Fnr 0 are skipped, so such questions can be reached
                // only through the Klausimai list.
                if (k == null || k.Fnr == 0) continue;
                // For example, Fnr 5, SaknisId 42 and FId 7 give the key "5|42|7".
                string key = k.Fnr.ToString() + "|" + k.SaknisId.ToString() + "|" + k.FId.ToString();
                List<KlausimasEntry> list;
                if (!rt.KlausimaiByFnr.TryGetValue(key, out list))
                {
                    list = new List<KlausimasEntry>();
                    rt.KlausimaiByFnr[key] = list;
                }
                list.Add(k);
            }

            // A null list from the data becomes an empty one, so callers can iterate it without a
            // null check.
            rt.VerbRequirements = data.VerbRequirements ?? new List<VerbRequirementEntry>();
            rt.VerbRequirementsByVerb = new Dictionary<int, List<VerbRequirementEntry>>();
            foreach (var vr in rt.VerbRequirements)
            {
                if (vr == null) continue;
                List<VerbRequirementEntry> requirementsOfVerb;
                if (!rt.VerbRequirementsByVerb.TryGetValue(vr.VeiksmId, out requirementsOfVerb))
                {
                    requirementsOfVerb = new List<VerbRequirementEntry>();
                    rt.VerbRequirementsByVerb[vr.VeiksmId] = requirementsOfVerb;
                }
                requirementsOfVerb.Add(vr);
            }

            return rt;
        }

        /// <summary>
        /// For example, PrNr 3 and SaknisId 120 give "3|120", the same form stored in
        /// BendratysOnlySet.
        /// </summary>
        public static string MakeBoKey(int prNr, int saknisId)
        {
            return prNr.ToString() + "|" + saknisId.ToString();
        }

        /// <summary>
        /// The word text is prepended unchanged, so case matters: "Namas" and "namas" give
        /// different keys. A null word contributes an empty first part.
        /// </summary>
        public static string MakeDaznisKey(string zodis, int prNr, int saknisId, int fnr)
        {
            return zodis + "|" + prNr.ToString() + "|" + saknisId.ToString() + "|" + fnr.ToString();
        }

        /// <summary>
        /// Null and empty input are returned as they are instead of being lower-cased.
        /// </summary>
        public static string NormalizeWord(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            return text.ToLower(new System.Globalization.CultureInfo("lt-LT"));
        }
    }
}
