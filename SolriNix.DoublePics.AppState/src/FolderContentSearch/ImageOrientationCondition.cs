using SolriNix.Public.DoublePics.REST.Types;
using SolriNix.DoublePics.StoreModel.Types;

namespace SolriNix.DoublePics.AppState.FolderContentSearch {
public sealed class ImageOrientationCondition : EnumCondition<ImageOrientation> {
    public ImageOrientationCondition(FolderContentSearchWithConditions parent, System.Enum key)
        : base(parent, key, orientation => { return BuildImageOrientationExpression(orientation); }) { }
}
}
