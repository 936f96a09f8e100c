/*
 * Named groups that EnumCategorizer assigns to file and image search conditions.
 */
namespace SolriNix.DoublePics.Cockpit.ToolClasses {
  enum FilterGroup {
    FileSystem,
    FileCreation,
    FileModification,
    ImageSpec,
    ThumbnailSpec,
    ApplicationMetadata,
    CameraMetadata,
    CameraDateTaken,
    CameraSensors,
    UserMetadata,
    ScanInfo,
    HashState,
    VaryingDbData,
    InDevelopment,
  }
}
