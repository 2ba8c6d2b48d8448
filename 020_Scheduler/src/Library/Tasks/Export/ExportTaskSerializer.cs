/*
 * Binds ExportTask to ExportTaskData through the generic base serializer.
 */
using Scheduler.Library.Tasks.Serializers;

namespace Scheduler.Library.Tasks.Export
{
    public class ExportTaskSerializer : BaseTaskSerializer<ExportTask, ExportTaskData>
    {
    }
}
