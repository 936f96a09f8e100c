/*
 * Lists groups of filters, from file system and hash state to image, camera and user metadata.
 */
namespace SolriNix.DoublePics.Cockpit.ToolClasses {
  public enum FilterGroup {
    InDevelopment,
    VaryingDbData,
    FileSystem,
    FileCreation,
    FileModification,
    HashState,
    ScanInfo,
    ImageSpec,
    ThumbnailSpec,
    ApplicationMetadata,
    CameraDateTaken,
    CameraMetadata,
    CameraSensors,
    UserMetadata
  };
}
