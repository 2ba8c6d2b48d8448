namespace GarveNia
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resource
    {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resource()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("GarveNia.Resource", typeof(Resource).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static System.Drawing.Bitmap clash_export
        {
            get
            {
                object obj = ResourceManager.GetObject("clash_export", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap clash_list
        {
            get
            {
                object obj = ResourceManager.GetObject("clash_list", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap ClashSync_16_Icon_External_5_0vers_white_16
        {
            get
            {
                object obj = ResourceManager.GetObject("ClashSync_16_Icon_External_5_0vers_white_16", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap ClashSync_32_Icon_External_5_0vers_white_32
        {
            get
            {
                object obj = ResourceManager.GetObject("ClashSync_32_Icon_External_5_0vers_white_32", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap export3d
        {
            get
            {
                object obj = ResourceManager.GetObject("export3d", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap ExportToEvvirel_16_Icon_External_5_0vers_white_16
        {
            get
            {
                object obj = ResourceManager.GetObject("ExportToEvvirel_16_Icon_External_5_0vers_white_16", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap ExportToEvvirel_32_Icon_External_5_0vers_white_32
        {
            get
            {
                object obj = ResourceManager.GetObject("ExportToEvvirel_32_Icon_External_5_0vers_white_32", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap help
        {
            get
            {
                object obj = ResourceManager.GetObject("help", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap help1
        {
            get
            {
                object obj = ResourceManager.GetObject("help1", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap Icon_Evvirel_Editor_16
        {
            get
            {
                object obj = ResourceManager.GetObject("Icon_Evvirel_Editor_16", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap Icon_Evvirel_Editor_32
        {
            get
            {
                object obj = ResourceManager.GetObject("Icon_Evvirel_Editor_32", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap issue_tracker
        {
            get
            {
                object obj = ResourceManager.GetObject("issue_tracker", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap issue_tracker_16
        {
            get
            {
                object obj = ResourceManager.GetObject("issue_tracker_16", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap IssueTracker_16_Icon_External_5_0vers_white_16
        {
            get
            {
                object obj = ResourceManager.GetObject("IssueTracker_16_Icon_External_5_0vers_white_16", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap IssueTracker_32_Icon_External_5_0vers_white_32
        {
            get
            {
                object obj = ResourceManager.GetObject("IssueTracker_32_Icon_External_5_0vers_white_32", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap link_settings
        {
            get
            {
                object obj = ResourceManager.GetObject("link_settings", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap link_settings_16
        {
            get
            {
                object obj = ResourceManager.GetObject("link_settings_16", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap Links_32_Icon_External_5_0vers_white_32
        {
            get
            {
                object obj = ResourceManager.GetObject("Links_32_Icon_External_5_0vers_white_32", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap LinkSettings_16_Icon_External_5_0vers_white_16
        {
            get
            {
                object obj = ResourceManager.GetObject("LinkSettings_16_Icon_External_5_0vers_white_16", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap new_issue
        {
            get
            {
                object obj = ResourceManager.GetObject("new_issue", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap new_issue_16
        {
            get
            {
                object obj = ResourceManager.GetObject("new_issue_16", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap NewIssue_16_Icon_External_5_0vers_white_16
        {
            get
            {
                object obj = ResourceManager.GetObject("NewIssue_16_Icon_External_5_0vers_white_16", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap NewIssue_32_Icon_External_5_0vers_white_32
        {
            get
            {
                object obj = ResourceManager.GetObject("NewIssue_32_Icon_External_5_0vers_white_32", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap evvirel_export_16
        {
            get
            {
                object obj = ResourceManager.GetObject("evvirel_export_16", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap SchedulerExport_16_Icon_External_5_0vers_white_16
        {
            get
            {
                object obj = ResourceManager.GetObject("SchedulerExport_16_Icon_External_5_0vers_white_16", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap SchedulerExport_32_Icon_External_5_0vers_white_32
        {
            get
            {
                object obj = ResourceManager.GetObject("SchedulerExport_32_Icon_External_5_0vers_white_32", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap sheduler
        {
            get
            {
                object obj = ResourceManager.GetObject("sheduler", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap sheduler_16
        {
            get
            {
                object obj = ResourceManager.GetObject("sheduler_16", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap SyncList_16_Icon_External_5_0vers_white_16
        {
            get
            {
                object obj = ResourceManager.GetObject("SyncList_16_Icon_External_5_0vers_white_16", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap SyncList_32_Icon_External_5_0vers_white_32
        {
            get
            {
                object obj = ResourceManager.GetObject("SyncList_32_Icon_External_5_0vers_white_32", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
    }
}
