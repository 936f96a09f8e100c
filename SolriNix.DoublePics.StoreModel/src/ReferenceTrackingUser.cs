/*
 * Base for special-purpose users whose location identity carries a reference to one other entity,
 * written as a token and an id after a ';' separator. Subclasses supply the token, store the id
 * and give a query expression that reads it back.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Linq.Expressions;
using System.Text;
using JetBrains.Annotations;
using SolriNix.Common;

namespace SolriNix.DoublePics.StoreModel {
    public abstract class ReferenceTrackingUser:SpecialPurposeUser {
        private const char Separator = ';';

        [NotNull]
        [NotMapped]
        public new abstract string ShortUsageName { get; }

        [NotMapped]
        protected abstract string Token { get; }

        [Obsolete("(I)DBSet<T>.Create() verwenden, sonst keine Proxies!")]
        internal ReferenceTrackingUser() { }

        /// <summary>
        /// Keeps LocationIdentity up to its first ';' and adds "~" and the token, so "abc;SE=1f"
        /// becomes "abc~SE".
        /// </summary>
        [NotNull]
        public string GetNonRefTrackLocationId() {
            int p = LocationIdentity.IndexOf(Separator);
            return LocationIdentity.Substring(0, p) + "~" + Token;
        }

        internal abstract void SetReferenceValue(long id);
        internal abstract Expression<Func<User, long>> BuildQueryExpression();

        internal void AppendToLocationIdentity([NotNull] StringBuilder sb, long id) {
            sb.Append(Separator).Append(Token).Append('=').AppendFormat(id, "x");
        }
    }
}
