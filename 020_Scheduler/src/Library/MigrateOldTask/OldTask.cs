/*
 * Row of the backup's OldTasks table describing one scheduled scene: its project, its scene
 * identity, a revision and the full scheduling settings. The settings are stored as a byte blob
 * through SerializeSettings and DeserializeSettings.
 */
using SQLite;
using ralveto;
using vim;
using db = ralveto.db;

namespace Scheduler.Library.MigrateOldTask;

[Table("OldTasks")]
public class OldTask
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
        
    public string ProjectPath { get; set; }
    public string ProjectTitle { get; set; }
    public string SceneExternalUuid { get; set; }
    public string SceneOriginalName { get; set; }
    public int OriginalRevision { get; set; }
    public string BucketId { get; set; }
        
    [SerializedToBytes(typeof(OldTask), nameof(SerializeSettings), nameof(DeserializeSettings))]
    [Ignore] public ImportLocalLocation TaskSettings { get; set; }
    // The served sqlite-net has no SerializedToBytes: this blob column runs the converters.
    [Column(nameof(TaskSettings))] public byte[] TaskSettingsBlob { get => SerializeSettings(this); set => DeserializeSettings(this, value); }

    public OldTask()
    {
    }

    public OldTask(Project project, Project.Cad scene)
    {
        ProjectPath = project.ProjectPath;
        BucketId = project.Params.bucketName;
        ProjectTitle = project.Title;
           

        // The revision is -1 when the scene's link points at the current revision on the master
        // branch; otherwise the current revision's number is stored.
        if (scene.link_responce.project_revision_id == project.currentProjectRev.id && project.currentProjectRev.branch_type == db.ProjectBranchType.MASTER)
        {
            OriginalRevision = -1;
        }
        else
        {
            OriginalRevision = project.currentProjectRev.number;
        }
            
        SceneExternalUuid = scene.external_uuid;
        SceneOriginalName = scene.GetModelName();
        TaskSettings = scene.import_local;
    }

    static byte[] SerializeSettings(OldTask data)
    {
        return data.TaskSettings is null ? null : ImportLocalLocation.SerializeToBytes(data.TaskSettings);
    }

    /// <summary>
    /// A null blob leaves TaskSettings unchanged, so a row read into a new object keeps it null.
    /// </summary>
    static void DeserializeSettings(OldTask data, byte[] bytesData)
    {
        if (bytesData is not null)
        {
            data.TaskSettings = ImportLocalLocation.Deserialize(bytesData);
        }
    }
}
