/*
 * Supplies the image-criteria filter for folder content search, but it adds nothing to a search:
 * it yields no filter expressions and no conditions, and it writes and reads nothing in its XML
 * storage element. When described, it contributes only the "**IMAGE**" header line. It accepts
 * every condition key for the license check.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Text;
using System.Xml.Linq;
using SolriNix.DoublePics.StoreModel;
using JetBrains.Annotations;
using NLog;

namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
    public class FolderContentImageSearch
        : FolderContentSearchWithConditions<ImageConditions>
    {
        static private readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// A null owner makes the constructor return before DoReset, so a filter built without a
        /// controller skips its initial reset.
        /// </summary>
        internal FolderContentImageSearch([CanBeNull] FolderTreeController owner)
            : base(owner)
        {
            if (owner == null)
            {
                return;
            }
            var ast = owner.AppState;
            this.DoReset();
        }

        protected override void CaptureState(XElement storage)
        {
        }

        protected override void ApplyCapturedState(XElement storage)
        {
        }

        /// <summary>
        /// Yields no expressions, so this filter never narrows which File rows match.
        /// </summary>
        protected override IEnumerable<Expression<Func<DoublePicsEntities, File, bool>>> BuildFilterExpression2()
        {
            yield break;
        }

        protected override void DoReset()
        {
        }

        protected override void Disconnect()
        {
            var ast =  this.Owner.AppState;
        }

        /// <summary>
        /// Yields no conditions for any key.
        /// </summary>
        protected override IEnumerable<ConditionBase> CreateConditions(ImageConditions key)
        {
            yield break;
        }

        protected override void DescribeHeader(StringBuilder sb)
        {
            sb.AppendLine("**IMAGE**");
        }

        protected override void DescribeDetails(StringBuilder sb)
        {
        }

        /// <summary>
        /// Returns true for every key whatever the feature set holds, so no image condition is ever
        /// excluded by license.
        /// </summary>
        protected override bool ValidForLicense(ImageConditions key)
        {
            var featureSet = this.Owner?.AppState?.FeatureSet;

            return true;
        }
    }
}
