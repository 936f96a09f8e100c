/*
 * Tracks a user that stands for importing one server export, tagging its location identity with
 * the token "SE" and the export id.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq.Expressions;

namespace SolriNix.DoublePics.StoreModel {
    public class ServerExportImportUser:ReferenceTrackingUser {
        internal const string DiscriminatorToken = "SE";

        [Obsolete("(I)DBSet<T>.Create() verwenden, sonst keine Proxies!")]
        public ServerExportImportUser() { }

        [ForeignKey(nameof(RelatedExport))]
        public virtual long ServerExportId { get; set; }

        [Required]
        public virtual ServerExport RelatedExport { get; set; }

        public override string ShortUsageName => "ServerResult-Import";

        protected override string Token => DiscriminatorToken;

        /// <summary>
        /// Stores the id as ServerExportId, the foreign key to RelatedExport.
        /// </summary>
        internal override void SetReferenceValue(long id) {
            ServerExportId = id;
        }

        /// <summary>
        /// Casts the user to this type so a query can read ServerExportId from it.
        /// </summary>
        internal override Expression<Func<User, long>> BuildQueryExpression() {
            return user => (user as ServerExportImportUser).ServerExportId;
        }
    }
}
