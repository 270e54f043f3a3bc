using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SpellChecker
{
    /// <summary>
    /// Dvejetainio žodyno failo skaitymas į atmintį.
    ///
    /// Formato specifikacija (versijos 1 ir 2):
    /// 
    ///   int32  = versija (1 arba 2)
    ///
    ///   int32  = nsaknys
    ///   repeat nsaknys:
    ///     string  Saknis
    ///     int32   FId
    ///     int32   Id
    ///     bool    S1.HasValue
    ///     [int32 S1 if S1.HasValue]
    ///     bool    S2.HasValue
    ///     [int32 S2 if S2.HasValue]
    ///     bool    S3.HasValue
    ///     [int32 S3 if S3.HasValue]
    ///     bool    Pasitikejimas.HasValue
    ///     [int32 Pasitikejimas if Pasitikejimas.HasValue]
    ///
    ///   int32  = nprefixes
    ///   repeat nprefixes:
    ///     string  Pr
    ///     int32   PrNr
    ///
    ///   int32  = nendings
    ///   repeat nendings:
    ///     string  Gal
    ///     int32   FId
    ///     int32   FNr
    ///     bool    Zodis.HasValue
    ///     [string Zodis if HasValue]
    ///     bool    Klausimas.HasValue
    ///     [string Klausimas if HasValue]
    ///     int32   Sangr, KlNr, Gim, Dgs, Linksnis, Asmenuote, Valdo, YV1, YV2, Sudaro, Grupe, Id
    ///     bool    Antrinis.HasValue
    ///     [int32  Antrinis if HasValue]
    ///
    ///   int32  = nfrequencies
    ///   repeat nfrequencies:
    ///     int32   Id
    ///     string  Zodis
    ///     int32   PrNr
    ///     int32   SaknisId
    ///     int32   Fnr
    ///     int32   Svoris
    ///
    ///   int32  = nbendratysOnly
    ///   repeat nbendratysOnly:
    ///     int32   PrNr
    ///     int32   SaknisId
    ///
    ///   int32  = nklausimai
    ///   repeat nklausimai:
    ///     int32   Fnr
    ///     int32   SaknisId
    ///     int32   FId
    ///     string  Klausimas
    ///
    ///   tik v2:
    ///   int32  = nverbRequirements
    ///   repeat nverbRequirements:
    ///     int32   Id, VeiksmId, PriesdId, Sangr, Tipas
    ///     bool    Linksnis.HasValue
    ///     [int32  Linksnis if HasValue]
    ///     bool    Prielinksnis.HasValue
    ///     [string Prielinksnis if HasValue]
    ///     int32   Eile
    ///     bool    Privalomas
    ///     int32   Pasitikejimas
    ///     bool    Pastaba.HasValue
    ///     [string Pastaba if HasValue]
    /// </summary>
    public static class DictionaryBinaryReader
    {
        public static DictionaryData Load(string path)
        {
            // The reader's UTF-8 must match the writer's, since ReadString decodes length-prefixed
            // bytes with this encoding.
            using (var fs = File.OpenRead(path))
            using (var br = new BinaryReader(fs, Encoding.UTF8))
            {
                // Versijos žymuo — patikrinkim pirmas.
                var version = br.ReadInt32();
                // Any other value is rejected before reading counts, so an unknown format fails
                // here instead of producing garbage sizes.
                if (version != 1 && version != 2)
                    throw new InvalidOperationException("Nepalaikoma failo versija: " + version);

                var nSaknis = br.ReadInt32();
                // The count is used as capacity straight from the file; a negative value makes the
                // List constructor throw.
                var saknys = new List<SaknisEntry>(nSaknis);
                for (int i = 0; i < nSaknis; i++)
                {
                    var s = new SaknisEntry();
                    // Fields are read in exactly the order DictionaryBinaryWriter writes them; any
                    // change must be made in both files.
                    s.Saknis = br.ReadString();
                    s.FId = br.ReadInt32();
                    s.Id = br.ReadInt32();
                    s.S1 = ReadNullableInt(br);
                    s.S2 = ReadNullableInt(br);
                    s.S3 = ReadNullableInt(br);
                    s.Pasitikejimas = ReadNullableInt(br);
                    saknys.Add(s);
                }

                var nPrefix = br.ReadInt32();
                var prefixes = new List<PrefixEntry>(nPrefix);
                for (int i = 0; i < nPrefix; i++)
                {
                    var p = new PrefixEntry();
                    p.Pr = br.ReadString();
                    p.PrNr = br.ReadInt32();
                    prefixes.Add(p);
                }

                var nGal = br.ReadInt32();
                var galunes = new List<GaluneEntry>(nGal);
                for (int i = 0; i < nGal; i++)
                {
                    var g = new GaluneEntry();
                    g.Gal = br.ReadString();
                    g.FId = br.ReadInt32();
                    g.FNr = br.ReadInt32();
                    // Optional strings carry a bool flag first, so a stored null stays distinct
                    // from an empty string.
                    g.Zodis = ReadNullableString(br);
                    g.Klausimas = ReadNullableString(br);
                    g.Sangr = br.ReadInt32();
                    g.KlNr = br.ReadInt32();
                    g.Gim = br.ReadInt32();
                    g.Dgs = br.ReadInt32();
                    g.Linksnis = br.ReadInt32();
                    g.Asmenuote = br.ReadInt32();
                    g.Valdo = br.ReadInt32();
                    g.YV1 = br.ReadInt32();
                    g.YV2 = br.ReadInt32();
                    g.Sudaro = br.ReadInt32();
                    g.Grupe = br.ReadInt32();
                    g.Id = br.ReadInt32();
                    g.Antrinis = ReadNullableInt(br);
                    galunes.Add(g);
                }

                var nFreq = br.ReadInt32();
                var dazniai = new List<DaznisEntry>(nFreq);
                for (int i = 0; i < nFreq; i++)
                {
                    var d = new DaznisEntry();
                    d.Id = br.ReadInt32();
                    d.Zodis = br.ReadString();
                    d.PrNr = br.ReadInt32();
                    d.SaknisId = br.ReadInt32();
                    d.Fnr = br.ReadInt32();
                    d.Svoris = br.ReadInt32();
                    dazniai.Add(d);
                }

                var nBo = br.ReadInt32();
                var boEntries = new List<BendratysOnlyEntry>(nBo);
                for (int i = 0; i < nBo; i++)
                {
                    var b = new BendratysOnlyEntry();
                    b.PrNr = br.ReadInt32();
                    b.SaknisId = br.ReadInt32();
                    boEntries.Add(b);
                }

                var nKl = br.ReadInt32();
                var klausimai = new List<KlausimasEntry>(nKl);
                for (int i = 0; i < nKl; i++)
                {
                    var k = new KlausimasEntry();
                    k.Fnr = br.ReadInt32();
                    k.SaknisId = br.ReadInt32();
                    k.FId = br.ReadInt32();
                    // Klausimas is read as a plain string; the writer stores null as "", so a null
                    // never comes back here.
                    k.Klausimas = br.ReadString();
                    klausimai.Add(k);
                }

                // v2: verbo reikalavimų sekcija — skaitom tik kai failo versija 2.
                var verbReqs = new List<VerbRequirementEntry>();
                if (version >= 2)
                {
                    var nReq = br.ReadInt32();
                    // Replaces the empty list with one sized from the file's count.
                    verbReqs = new List<VerbRequirementEntry>(nReq);
                    for (int i = 0; i < nReq; i++)
                    {
                        var r = new VerbRequirementEntry();
                        r.Id = br.ReadInt32();
                        r.VeiksmId = br.ReadInt32();
                        r.PriesdId = br.ReadInt32();
                        r.Sangr = br.ReadInt32();
                        r.Tipas = br.ReadInt32();
                        r.Linksnis = ReadNullableInt(br);
                        r.Prielinksnis = ReadNullableString(br);
                        r.Eile = br.ReadInt32();
                        r.Privalomas = br.ReadBoolean();
                        r.Pasitikejimas = br.ReadInt32();
                        r.Pastaba = ReadNullableString(br);
                        verbReqs.Add(r);
                    }
                }

                // A truncated file throws EndOfStreamException during the reads above, so a
                // partial DictionaryData is never returned.
                return new DictionaryData
                {
                    Saknys = saknys,
                    Prefixes = prefixes,
                    Galunes = galunes,
                    Dazniai = dazniai,
                    BendratysOnly = boEntries,
                    Klausimai = klausimai,
                    VerbRequirements = verbReqs
                };
            }
        }

        private static int? ReadNullableInt(BinaryReader br)
        {
            // Flag false means no int32 follows; the stream advances by one byte only.
            return br.ReadBoolean() ? br.ReadInt32() : (int?)null;
        }

        private static string ReadNullableString(BinaryReader br)
        {
            return br.ReadBoolean() ? br.ReadString() : null;
        }
    }

    public class DictionaryData
    {
        public List<SaknisEntry> Saknys { get; set; }
        public List<PrefixEntry> Prefixes { get; set; }
        public List<GaluneEntry> Galunes { get; set; }
        public List<DaznisEntry> Dazniai { get; set; }
        public List<BendratysOnlyEntry> BendratysOnly { get; set; }
        /// <summary>Klausimai, indeksuojami pagal (Fnr, SaknisId, FId).</summary>
        public List<KlausimasEntry> Klausimai { get; set; }
        /// <summary>v2: papildomi verbo reikalavimai.</summary>
        public List<VerbRequirementEntry> VerbRequirements { get; set; }
    }
}
