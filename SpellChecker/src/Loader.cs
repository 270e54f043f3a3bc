/*
 * Reads SQL Server tables into in-memory lists of the model classes, with one static method per
 * table. Each method opens its own connection from the given connection string and disposes it
 * before returning. Columns are read by position, so the column order in each SELECT must match
 * the ordinal indices used in the mapping below it. LoadSaknys pages through its table in keyset
 * batches on a single connection, while the other methods stream one ordered query. The methods
 * share no state and can be called in any order; columns read without an IsDBNull check throw if
 * they hold NULL.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace SpellChecker
{
    /// <summary>
    /// Stateless holder of loader methods: every member is static, and each call builds and returns
    /// a fresh list.
    /// </summary>
    public sealed class Loader
    {
        /// <summary>
        /// Number of rows requested per batch when loading roots.
        /// </summary>
        private const int MaxBatchRows = 10000;

        /// <summary>
        /// Loads the saknys table in keyset batches of <see cref="MaxBatchRows"/>,
        /// tracking the greatest id seen so far. The loop terminates when a
        /// batch returns zero rows; otherwise it repeats with the updated
        /// lastId.
        /// </summary>
        public static List<SaknisEntry> LoadSaknys(string connectionString)
        {
            var list = new List<SaknisEntry>();
            // Starting at 0 means the first batch asks for id > 0, so rows with an id of zero or
            // below are never loaded.
            int lastId = 0;

            // One connection stays open across all batches and is closed only after the loop
            // breaks.
            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();

                while (true)
                {
                    // The query text is the same on every pass and only @lastId changes. ORDER BY
                    // id makes TOP return the lowest ids above lastId, so each batch continues
                    // exactly where the previous one stopped.
                    const string sql = @"SELECT TOP (@batch)
                              saknis, f_id, id, s1, s2, s3, pasitikejimas
                          FROM dbo.saknys
                          WHERE id > @lastId
                          ORDER BY id";

                    // A new command is built and disposed on each pass; it reuses the same open
                    // connection.
                    using (var cmd = new SqlCommand(sql, conn))
                    {
                        // The 300-second limit applies to each batch query separately, not to the
                        // whole load.
                        cmd.CommandTimeout = 300;
                        cmd.Parameters.AddWithValue("@batch", MaxBatchRows);
                        cmd.Parameters.AddWithValue("@lastId", lastId);

                        // Counts rows in this batch only; the loop below uses it to detect the
                        // empty batch.
                        int rows = 0;
                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                // Columns 0 to 2 are read without a NULL check, so a NULL saknis,
                                // f_id or id throws. SaknisNormalized is not set here and stays
                                // null.
                                var e = new SaknisEntry
                                {
                                    Saknis = r.GetString(0),
                                    FId = r.GetInt32(1),
                                    Id = r.GetInt32(2),
                                    S1 = r.IsDBNull(3) ? (int?)null : r.GetInt32(3),
                                    S2 = r.IsDBNull(4) ? (int?)null : r.GetInt32(4),
                                    S3 = r.IsDBNull(5) ? (int?)null : r.GetInt32(5),
                                    Pasitikejimas = r.IsDBNull(6) ? (int?)null : r.GetInt32(6)
                                };
                                list.Add(e);
                                // Because rows arrive in ascending id order, the last assignment
                                // leaves the greatest id of the batch. For example, a batch
                                // holding ids 1 to 10000 leaves lastId at 10000, and the next
                                // query asks for id > 10000.
                                lastId = e.Id;
                                rows++;
                            }
                        }

                        // Also prints for the final empty batch, which reports the last id again
                        // with 0 rows.
                        System.Console.WriteLine($"Loaded up to id: {lastId}, batch rows: {rows}");
                        // A short batch does not stop the loop, so one extra query always runs.
                        // For example, 25000 rows are read as batches of 10000, 10000, 5000 and
                        // then 0, which makes four queries.
                        if (rows == 0)
                            break;
                    }
                }
            }

            // The list holds every loaded row in ascending id order.
            return list;
        }

        /// <summary>
        /// A single unpaged query ordered by pr_nr. No CommandTimeout is set, so the SqlCommand
        /// default of 30 seconds applies.
        /// </summary>
        public static List<PrefixEntry> LoadPrefixes(string connectionString)
        {
            var list = new List<PrefixEntry>();
            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();
                using (var cmd = new SqlCommand("SELECT pr, pr_nr FROM dbo.Priesd ORDER BY pr_nr", conn))
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                        list.Add(new PrefixEntry { Pr = r.GetString(0), PrNr = r.GetInt32(1) });
                }
            }
            return list;
        }

        /// <summary>
        /// Reads 18 columns of galunes_ext in id order with the default command timeout. Only
        /// zodis, klausimas and antrinis may be NULL; a NULL in any other column throws.
        /// </summary>
        public static List<GaluneEntry> LoadGalunes(string connectionString)
        {
            var list = new List<GaluneEntry>();
            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();
                using (var cmd = new SqlCommand(
                    @"SELECT gal, f_id, fnr, zodis, klausimas, sangr, kl_nr, gim, dgs, linksnis,
                     asmenuote, valdo, YV1, YV2, sudaro, grupe, id, antrinis
              FROM dbo.galunes_ext
              ORDER BY id", conn))
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        list.Add(new GaluneEntry
                        {
                            Gal = r.GetString(0),
                            FId = r.GetInt32(1),
                            FNr = r.GetInt32(2),
                            Zodis = r.IsDBNull(3) ? null : r.GetString(3),
                            Klausimas = r.IsDBNull(4) ? null : r.GetString(4),
                            Sangr = r.GetInt32(5),
                            KlNr = r.GetInt32(6),
                            Gim = r.GetInt32(7),
                            Dgs = r.GetInt32(8),
                            Linksnis = r.GetInt32(9),
                            Asmenuote = r.GetInt32(10),
                            Valdo = r.GetInt32(11),
                            YV1 = r.GetInt32(12),
                            YV2 = r.GetInt32(13),
                            Sudaro = r.GetInt32(14),
                            Grupe = r.GetInt32(15),
                            Id = r.GetInt32(16),
                            Antrinis = r.IsDBNull(17) ? null : (int?)r.GetInt32(17)
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Loads all daznis rows ordered by id in a single query, allowing up to 300 seconds.
        /// </summary>
        public static List<DaznisEntry> LoadDazniai(string connectionString)
        {
            var list = new List<DaznisEntry>();
            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();
                using (var cmd = new SqlCommand(
                    @"SELECT id, zodis, pr_nr, saknis_id, fnr, svoris
                      FROM dbo.daznis
                      ORDER BY id", conn))
                {
                    cmd.CommandTimeout = 300;
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // All six columns are read without NULL checks, so each one must be
                            // non-NULL and of type int or nvarchar as read.
                            list.Add(new DaznisEntry
                            {
                                Id = r.GetInt32(0),
                                Zodis = r.GetString(1),
                                PrNr = r.GetInt32(2),
                                SaknisId = r.GetInt32(3),
                                Fnr = r.GetInt32(4),
                                Svoris = r.GetInt32(5)
                            });
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Rows come back sorted by saknis_id rather than by pr_nr.
        /// </summary>
        public static List<BendratysOnlyEntry> LoadBendratysOnly(string connectionString)
        {
            var list = new List<BendratysOnlyEntry>();
            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();
                using (var cmd = new SqlCommand(
                    @"SELECT pr_nr, saknis_id
                      FROM dbo.BendratysOnly
                      ORDER BY saknis_id", conn))
                {
                    cmd.CommandTimeout = 300;
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            list.Add(new BendratysOnlyEntry
                            {
                                PrNr = r.GetInt32(0),
                                SaknisId = r.GetInt32(1)
                            });
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// The ORDER BY groups rows by veiksm_id, then priesd_id, then sangr, and orders them by
        /// eile within each group, with id breaking ties.
        /// </summary>
        public static List<VerbRequirementEntry> LoadVerbRequirements(string connectionString)
        {
            var list = new List<VerbRequirementEntry>();
            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();
                using (var cmd = new SqlCommand(
                    @"SELECT id, veiksm_id, priesd_id, sangr, tipas, linksnis, prielinksnis,
                             eile, privalomas, pasitikejimas, pastaba
                      FROM dbo.veiksm_reikalavimai
                      ORDER BY veiksm_id, priesd_id, sangr, eile, id", conn))
                {
                    cmd.CommandTimeout = 300;
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            list.Add(new VerbRequirementEntry
                            {
                                Id = r.GetInt32(0),
                                VeiksmId = r.GetInt32(1),
                                PriesdId = r.GetInt32(2),
                                Sangr = System.Convert.ToInt32(r.GetValue(3)),
                                Tipas = System.Convert.ToInt32(r.GetValue(4)),
                                Linksnis = r.IsDBNull(5) ? (int?)null : System.Convert.ToInt32(r.GetValue(5)),
                                Prielinksnis = r.IsDBNull(6) ? null : r.GetString(6),
                                Eile = System.Convert.ToInt32(r.GetValue(7)),
                                Privalomas = r.GetBoolean(8),
                                Pasitikejimas = System.Convert.ToInt32(r.GetValue(9)),
                                Pastaba = r.IsDBNull(10) ? null : r.GetString(10)
                            });
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// The inner join drops kl_grupe rows that have no matching kl_nr and returns one row for
        /// each match. A group can therefore produce several entries, ordered by klausimas text
        /// within the same fnr, saknis_id and f_id.
        /// </summary>
        public static List<KlausimasEntry> LoadKlausimai(string connectionString)
        {
            var list = new List<KlausimasEntry>();
            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();
                using (var cmd = new SqlCommand(
                    @"SELECT g.fnr, g.saknis_id, g.f_id, k.klausimas
              FROM dbo.kl_grupe g
              INNER JOIN dbo.klausimai k ON g.kl_nr = k.kl_nr
              ORDER BY g.fnr, g.saknis_id, g.f_id, k.klausimas", conn))
                {
                    cmd.CommandTimeout = 300;
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            list.Add(new KlausimasEntry
                            {
                                Fnr = r.GetInt32(0),
                                SaknisId = r.GetInt32(1),
                                FId = r.GetInt32(2),
                                Klausimas = r.GetString(3)
                            });
                        }
                    }
                }
            }
            return list;
        }
    }
}
