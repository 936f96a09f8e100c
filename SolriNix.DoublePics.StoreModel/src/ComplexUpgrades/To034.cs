/*
 * Fills in the Acronym of every HashSources row still marked "?". The generator type name is first
 * moved from the old SolriNix.DoublePics.Model.HashGenerators namespace to SolriNix.Common.Hashing
 * and then looked up in a fixed table of labels. Unknown types fall back to their short type name,
 * limited to 10 characters. The V034 script runs last, and its changes are added to the returned
 * count.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Infrastructure;
using System.Linq;
using SolriNix.Common;
using SolriNix.Common.Hashing;
using SolriNix.DoublePics.StoreModel.SchemaScripts;

namespace SolriNix.DoublePics.StoreModel.ComplexUpgrades {
    internal static class To034 {
        public static int Execute(DoublePicsEntities context) {

            // Lookup ignores case, so a stored type name that differs only in casing still finds
            // its label.
            var acronyms = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
                [typeof(Crc32Generator).FullName] = "CRC32",
                [typeof(Md5Generator).FullName] = "MD5",
                [typeof(RipeMd160Generator).FullName] = "RIPEMD-160",
                [typeof(Sha1Generator).FullName] = "SHA-1",
                [typeof(Sha256Generator).FullName] = "SHA-256",
                [typeof(Sha384Generator).FullName] = "SHA-384",
                [typeof(Sha512Generator).FullName] = "SHA-512",
            };

            int changes = 0;

            var sources = context.Database.SqlQuery<Pre34HashSource>("select [HashId], [GeneratorAssembly], [GeneratorType] from [HashSources] where [Acronym]={0}", "?");
            foreach (var source in sources) {
                string acronym;
                try {
                    // For example, "SolriNix.DoublePics.Model.HashGenerators.Md5Generator" becomes
                    // "SolriNix.Common.Hashing.Md5Generator", which maps to "MD5".
                    string generatorType = source.GeneratorType.Replace("SolriNix.DoublePics.Model.HashGenerators", "SolriNix.Common.Hashing");
                    acronym = acronyms[generatorType];
                } catch {
                    // A missing key makes the indexer throw, which lands here. The text after the
                    // last '.' is used; a name with no dot is used whole, because LastIndexOf
                    // returns -1.
                    acronym = source.GeneratorType.Substring(source.GeneratorType.LastIndexOf('.') + 1).LimitTo(10, String.Empty);
                }
                changes += context.Database.ExecuteSqlCommand("update [HashSources] set [Acronym]={0} where [HashId]={1}", acronym, source.HashId);
            }

            changes += context.Database.ExecuteSqlCommand(Zip.UpgradeToV034);
            return changes;
        }

        private sealed class Pre34HashSource {
            public long HashId { get; set; }
            public string GeneratorAssembly { get; set; }
            public string GeneratorType { get; set; }
        }
    }
}
