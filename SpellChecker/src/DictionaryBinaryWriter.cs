/*
 * Serialises a DictionaryData into the binary layout that DictionaryBinaryReader.Load parses,
 * always stamping version 2 so the verb requirement section is written last. Sections go out in a
 * fixed order (roots, prefixes, endings, frequencies, infinitive-only pairs, questions, then verb
 * requirements), each as an int32 count followed by its records. Field order must stay in step
 * with the reader, or every later field is misread. Required strings that are null are written as
 * empty strings, while optional values use a presence flag.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SpellChecker
{
    public static class DictionaryBinaryWriter
    {
        /// <summary>
        /// Every list on data except VerbRequirements must be non-null, since its Count is read
        /// directly. File.Create overwrites any existing file at path.
        /// </summary>
        public static void Save(string path, DictionaryData data)
        {
            using (var fs = File.Create(path))
            using (var bw = new BinaryWriter(fs, Encoding.UTF8))
            {
                // Versijos žymuo — kad būsimas formatas galėtų skirtis.
                bw.Write(2);

                // The count comes before the records so the reader can presize its list and knows
                // where the section ends.
                bw.Write(data.Saknys.Count);
                foreach (var s in data.Saknys)
                {
                    // A null root text is stored as "", so the reloaded entry has an empty string
                    // rather than null.
                    bw.Write(s.Saknis ?? "");
                    bw.Write(s.FId);
                    bw.Write(s.Id);
                    WriteNullableInt(bw, s.S1);
                    WriteNullableInt(bw, s.S2);
                    WriteNullableInt(bw, s.S3);
                    WriteNullableInt(bw, s.Pasitikejimas);
                }

                bw.Write(data.Prefixes.Count);
                foreach (var p in data.Prefixes)
                {
                    bw.Write(p.Pr ?? "");
                    bw.Write(p.PrNr);
                }

                bw.Write(data.Galunes.Count);
                foreach (var g in data.Galunes)
                {
                    bw.Write(g.Gal ?? "");
                    bw.Write(g.FId);
                    bw.Write(g.FNr);
                    WriteNullableString(bw, g.Zodis);
                    WriteNullableString(bw, g.Klausimas);
                    bw.Write(g.Sangr);
                    bw.Write(g.KlNr);
                    bw.Write(g.Gim);
                    bw.Write(g.Dgs);
                    bw.Write(g.Linksnis);
                    bw.Write(g.Asmenuote);
                    bw.Write(g.Valdo);
                    bw.Write(g.YV1);
                    bw.Write(g.YV2);
                    bw.Write(g.Sudaro);
                    bw.Write(g.Grupe);
                    bw.Write(g.Id);
                    WriteNullableInt(bw, g.Antrinis);
                }

                bw.Write(data.Dazniai.Count);
                foreach (var d in data.Dazniai)
                {
                    bw.Write(d.Id);
                    bw.Write(d.Zodis ?? "");
                    bw.Write(d.PrNr);
                    bw.Write(d.SaknisId);
                    bw.Write(d.Fnr);
                    bw.Write(d.Svoris);
                }

                bw.Write(data.BendratysOnly.Count);
                foreach (var b in data.BendratysOnly)
                {
                    bw.Write(b.PrNr);
                    bw.Write(b.SaknisId);
                }

                bw.Write(data.Klausimai.Count);
                foreach (var k in data.Klausimai)
                {
                    bw.Write(k.Fnr);
                    bw.Write(k.SaknisId);
                    bw.Write(k.FId);
                    bw.Write(k.Klausimas ?? "");
                }

                // v2 sekcija — verbo reikalavimai.
                var verbReqs = data.VerbRequirements ?? new List<VerbRequirementEntry>();
                // A null VerbRequirements list is written as count 0, which the reader turns back
                // into an empty list.
                bw.Write(verbReqs.Count);
                foreach (var r in verbReqs)
                {
                    bw.Write(r.Id);
                    bw.Write(r.VeiksmId);
                    bw.Write(r.PriesdId);
                    bw.Write(r.Sangr);
                    bw.Write(r.Tipas);
                    WriteNullableInt(bw, r.Linksnis);
                    WriteNullableString(bw, r.Prielinksnis);
                    bw.Write(r.Eile);
                    bw.Write(r.Privalomas);
                    bw.Write(r.Pasitikejimas);
                    WriteNullableString(bw, r.Pastaba);
                }
            }
        }

        /// <summary>
        /// Writes a presence flag and, only when it is true, the four-byte value. For example, null
        /// yields one false byte, while 5 yields a true byte followed by 5 as int32, matching
        /// ReadNullableInt.
        /// </summary>
        private static void WriteNullableInt(BinaryWriter bw, int? value)
        {
            bw.Write(value.HasValue);
            if (value.HasValue) bw.Write(value.Value);
        }

        /// <summary>
        /// Strings use the same flag scheme, so an empty string round-trips as "" and stays
        /// distinct from null.
        /// </summary>
        private static void WriteNullableString(BinaryWriter bw, string value)
        {
            bool has = value != null;
            bw.Write(has);
            if (has) bw.Write(value);
        }
    }
}
