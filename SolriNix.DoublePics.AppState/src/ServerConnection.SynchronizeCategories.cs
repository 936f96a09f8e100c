/*
 * Brings the server's categories of the primary database into the local one: a category the local
 * database lacks (by UniqueId) is created from the server's description, with its unspecific "*"
 * value. Every server category is remembered for the local category, and for integration
 * categories the node path of each integration point value is remembered by the value's XmlId.
 */
using System.Linq;
using SolriNix.Common;
using SolriNix.DoublePics.StoreModel;

namespace SolriNix.DoublePics.AppState
{
    public partial class ServerConnection
    {
        internal void SynchronizeCategories(DoublePicsEntities context) {
            this.CheckPrimaryDbSet();
            var remoteCategories = this.Communicator.GetCategories(this.status.PrimaryDb);
            var localCategories = context.Categories.ToList().GroupBy(c => c.UniqueId).ToDictionary(g => g.Key, g => g.First());
            lock (this.serverCategories) {
                this.serverCategories.Clear();
            }
            foreach (var remote in remoteCategories) {
                if (!localCategories.TryGetValue(remote.UniqueId, out var category)) {
                    category = TransformCategory(remote, context.Categories);
                    var unspecific = context.CategoryValues.Create();
                    unspecific.UniqueId = category.UniqueId;
                    unspecific.Value = CategoryValue.Index0Value;
                    category.Values.Add(unspecific);
                    context.Categories.Add(category);
                    localCategories.Add(remote.UniqueId, category);
                }
                lock (this.serverCategories) {
                    this.serverCategories[category] = remote;
                }
                if (!remote.HasIntegrationPoints) {
                    continue;
                }
                var paths = this.LoadIntegrationPointPathsAsync(remote).Result;
                var points = this.Communicator.GetIntegrationPointsAsync(remote.Id, true, this.status.PrimaryDb).Result;
                foreach (var value in points.EmptyIfNull().GetRecursive(x => x.Children).Select(x => x.Point).NonNull().SelectMany(p => p.Values.EmptyIfNull())) {
                    if (value.XmlId != null && paths.TryGetValue(value.Parent.FolderId, out var path)) {
                        this.integrationPointNames[value.XmlId] = path;
                    }
                }
            }
            context.SaveChanges();
        }
    }
}
