// Written for the build: the project's notification list as MarkerAPI uses it (project.notifications
// is told to refresh after an import of issues into a cloud project).
using System;

namespace ralveto
{
    public partial class Project
    {
        public readonly ProjectNotifications notifications = new ProjectNotifications();

        public class ProjectNotifications
        {
            /// <summary>Raised when the notifications of the project have to be read again.</summary>
            public event Action NotificationsChanged;

            public void FireNotificationsChanged() => NotificationsChanged?.Invoke();
        }
    }
}
