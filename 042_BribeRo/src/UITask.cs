/*
 * Holds one import run as a bindable task-list row with a start time, a display status and file
 * and project labels. One constructor reads a stored import record and maps its numeric result
 * code. The other takes a project, a CAD item and a time and status from the caller. Title, icon
 * flags and day checks are recomputed on every read. Setters raise nothing, so PropertyChanged
 * fires only through NotifyPropertyChanged.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ralveto;
using ralveto.db;
using static ralveto.Project;

namespace BribeRo
{
    public class UITask : INotifyPropertyChanged
    {
        public readonly Import import;
        public DateTime date { set; get; }
        /// <summary>
        /// Shows only the 12-hour time with AM or PM, leaving out the date.
        /// </summary>
        public string ShortDateTimeString => date.ToShortTimeStringEvvirel();
        public DateTime date_day => date.Date;

        public Status status { set; get; }
        public string statusText => status.ToString();
        /// <summary>
        /// ViewerWarning sets none of the icon or state flags below, while Exclude sets both
        /// isIconCancel and isExclude.
        /// </summary>
        public bool isIconOk => status == Status.Ended;
        public bool isIconCancel => status == Status.UserCanceled || status == Status.Exclude;
        public bool isIconError => status == Status.OfflineCanceled
            || status == Status.ErrorCanceled
            || status == Status.ErrorAccessDenied
            || status == Status.ErrorVersion;
        public bool isDelayed => status == Status.Delayed;
        public bool isIconPlanned => status == Status.Planned;
        public bool isIconProgress => status == Status.Progress;
        public string cad_file_path { set; get; }
        public string cad_file_name { set; get; }
        public string project_title { set; get; }
        public string title => cad_file_name + " -> " + project_title;
        public string bucketName { set; get; }
        public string folderName { set; get; }
        public string cad_uuid { set; get; }

        public enum Status
        {
            Ended,
            OfflineCanceled,
            UserCanceled,
            ErrorCanceled,
            ErrorAccessDenied,
            ErrorVersion,
            Progress,
            ViewerWarning,
            Delayed,
            Planned,
            Exclude
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling member's name when no argument is passed.
        /// </summary>
        public void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Compares the date part with the local current day, so the value changes at midnight and
        /// no change event is raised.
        /// </summary>
        public bool isCurrentDay => date_day == DateTime.Today;
        
        public bool isExclude => status == Status.Exclude;

        public UITask(Import import)
        {
            this.import = import;
            // The start time is the record's date minus the four phase durations, read as TimeSpan
            // ticks; a date of 10:00 with phases summing to 5 minutes gives 09:55.
            date = (import.date
                        - new TimeSpan(import.update_time)
                        - new TimeSpan(import.export_time)
                        - new TimeSpan(import.convert_time)
                        - new TimeSpan(import.commit_time));

            // Unlisted result codes fall to ErrorCanceled, and the exception-error code maps to
            // ErrorAccessDenied just as an auth denial does.
            status = (amazon.lib.Result)import.result switch
            {
                amazon.lib.Result.ECancel => Status.UserCanceled,
                amazon.lib.Result.EOk => Status.Ended,
                amazon.lib.Result.EOfflineCancel => Status.OfflineCanceled,
                amazon.lib.Result.EAuthDeny => Status.ErrorAccessDenied,
                amazon.lib.Result.EExceptionError => Status.ErrorAccessDenied,
                amazon.lib.Result.EFileVersion => Status.ErrorVersion,
                _ => Status.ErrorCanceled
            };

            cad_file_path = import.cad_file_path;
            cad_file_name = import.model_name;
            project_title = import.project_title;
            
            bucketName = import.bucketName;
            folderName = import.folderName;
            cad_uuid = import.cad_uuid;
        }


        /// <summary>
        /// The import field stays null for rows built this way.
        /// </summary>
        public UITask(Project project, Cad cad, DateTime date, Status status)
        {
            this.date = date;
            this.status = status;

            this.cad_file_path = cad.import_local.cad_file_path;
            this.cad_file_name = cad.GetModelName();
            this.project_title = project.Title;

            this.bucketName = project.GetProjectReference().BucketName;
            this.folderName = project.GetProjectReference().FolderName;
            this.cad_uuid = cad.external_uuid;
        }
    }
}
