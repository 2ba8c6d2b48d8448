/*
 * Backs a WPF panel hosted in Rhino with four image buttons: export, issue tracker, new issue and
 * link settings. The constructor sets the locale from Rhino's language setting, builds the XAML
 * tree and then fills each button's default, hover and pressed images and its label colour for the
 * dark or light theme. Showing or hiding the panel attaches or detaches handlers for Rhino's
 * selection events. Three click handlers first report the active document's path to MarkersApp and
 * then run a command on the AppCadMasterClient, while the new-issue handler fetches a switchback
 * link and creates the issue on MarkersApp's dispatcher.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using Rhino.Display;
using Rhino.Geometry;
using Rhino;
using System.IO;
using amazon.lib;
using vim;
using DorviLin;
using System.Windows;
using System.Windows.Forms;
using Rhino.ApplicationSettings;
using ApplicationSettings = Rhino.ApplicationSettings;
using Switchback = vim.Switchback;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Media;

namespace Evvirel
{
    public partial class RhinoBeldelinExportControl : System.Windows.Controls.UserControl
    {
        public bool IsEventsEnabled { get; private set; }

        /// <summary>
        /// Converts a GDI+ bitmap to a WPF BitmapSource through an HBITMAP handle, so the embedded
        /// resource images can be used as Image sources; Int32Rect.Empty takes the whole bitmap
        /// with no cropping.
        /// </summary>
        private static BitmapSource LoadBitmap(System.Drawing.Bitmap source)
        {
            return Imaging.CreateBitmapSourceFromHBitmap(source.GetHbitmap(), IntPtr.Zero, System.Windows.Int32Rect.Empty,
          BitmapSizeOptions.FromEmptyOptions());
        }

        public RhinoBeldelinExportControl()
        {

            // Rhino reports its UI language as a numeric Windows locale ID, and the CultureInfo
            // built from it supplies the culture name passed to SetLocale; for example, 1033 gives
            // "en-US".
            Languages.SetLocale(new System.Globalization.CultureInfo(ApplicationSettings.AppearanceSettings.LanguageIdentifier).Name, false);
            InitializeComponent();

            // The theme is picked once, at construction, from RhinoToBeldelin.bDarkMode; a later
            // change of that flag does not refresh the icons or label colours.
            if (RhinoToBeldelin.bDarkMode)
                SetDarkMode();
            else
                SetLightMode();

            this.IsEventsEnabled = false;
            // Panel events start off and are switched on only when the panel becomes visible,
            // through OnPanelVisibleChanged.
            this.IsVisibleChanged += OnPanelVisibleChanged;
        }

        /// <summary>
        /// Each button has default, hover and pressed images that share one bitmap, and the labels
        /// turn white for contrast; SetLightMode mirrors this with the light icons and black
        /// labels, so any new button must be added to both methods.
        /// </summary>
        private void SetDarkMode()
        {
            BitmapSource im = LoadBitmap(new System.Drawing.Bitmap(RhinoEvvirelExport5.ResourceRev.export3dDark));
            BitmapSource im1 = LoadBitmap(new System.Drawing.Bitmap(RhinoEvvirelExport5.ResourceRev.issue_trackerDark));
            BitmapSource im2 = LoadBitmap(new System.Drawing.Bitmap(RhinoEvvirelExport5.ResourceRev.new_issueDark));
            BitmapSource im3 = LoadBitmap(new System.Drawing.Bitmap(RhinoEvvirelExport5.ResourceRev.link_settingsDark));

            this.imageDef.Source = im;
            this.imageOver.Source = im;
            this.imagePress.Source = im;
            this.imageOverIssueTracker.Source = im1;
            this.imagePressIssueTracker.Source = im1;
            this.imageDefIssueTracker.Source = im1;
            this.imageOverNewIssue.Source = im2;
            this.imagePressNewIssue.Source = im2;
            this.imageDefNewIssue.Source = im2;
            this.imageLinkSettings.Source = im3;
            this.imageLinkSettingsOver.Source = im3;
            this.imageLinkSettingsPress.Source = im3;

            this.ExportLabel.Foreground = System.Windows.Media.Brushes.White;
            this.IssueTrackerLabel.Foreground = System.Windows.Media.Brushes.White;
            this.NewIssueLabel.Foreground = System.Windows.Media.Brushes.White;
            this.LinkSettingsLabel.Foreground = System.Windows.Media.Brushes.White;
        }

        private void SetLightMode()
        {
            BitmapSource im = LoadBitmap(new System.Drawing.Bitmap(RhinoEvvirelExport5.ResourceRev.export3d));
            BitmapSource im1 = LoadBitmap(new System.Drawing.Bitmap(RhinoEvvirelExport5.ResourceRev.issue_tracker));
            BitmapSource im2 = LoadBitmap(new System.Drawing.Bitmap(RhinoEvvirelExport5.ResourceRev.new_issue));
            BitmapSource im3 = LoadBitmap(new System.Drawing.Bitmap(RhinoEvvirelExport5.ResourceRev.link_settings));

            this.imageDef.Source = im;
            this.imageOver.Source = im;
            this.imagePress.Source = im;
            this.imageOverIssueTracker.Source = im1;
            this.imagePressIssueTracker.Source = im1;
            this.imageDefIssueTracker.Source = im1;
            this.imageOverNewIssue.Source = im2;
            this.imagePressNewIssue.Source = im2;
            this.imageDefNewIssue.Source = im2;
            this.imageLinkSettings.Source = im3;
            this.imageLinkSettingsOver.Source = im3;
            this.imageLinkSettingsPress.Source = im3;

            this.ExportLabel.Foreground = System.Windows.Media.Brushes.Black;
            this.IssueTrackerLabel.Foreground = System.Windows.Media.Brushes.Black;
            this.NewIssueLabel.Foreground = System.Windows.Media.Brushes.Black;
            this.LinkSettingsLabel.Foreground = System.Windows.Media.Brushes.Black;
        }

        private void OnPanelVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            DebugWriteMethod();
            // e.NewValue is the new IsVisible value, so showing the panel subscribes to Rhino
            // selection events and hiding it unsubscribes.
            this.EnablePanelEvents((bool)e.NewValue);
        }


        /// <summary>
        /// Handlers are attached or detached only when bEnable differs from IsEnabled, which is
        /// then set to bEnable, so calling this twice with true does not subscribe twice; because
        /// the RhinoDoc events are static, handlers left attached would keep this control reachable
        /// from Rhino.
        /// </summary>
        private void EnablePanelEvents(bool bEnable)
        {
            if (bEnable != IsEnabled)
            {
                if (bEnable)
                {
                    RhinoDoc.SelectObjects += this.OnSelectObjects;
                    RhinoDoc.DeselectObjects += this.OnDeselectObjects;
                    RhinoDoc.DeselectAllObjects += this.OnDeselectAllObjects;
                }
                else
                {
                    RhinoDoc.SelectObjects -= this.OnSelectObjects;
                    RhinoDoc.DeselectObjects -= this.OnDeselectObjects;
                    RhinoDoc.DeselectAllObjects -= this.OnDeselectAllObjects;
                }
            }

            IsEnabled = bEnable;
        }

        private void OnSelectObjects(object sender, Rhino.DocObjects.RhinoObjectSelectionEventArgs e)
        {
            DebugWriteMethod();
        }

        private void OnDeselectObjects(object sender, Rhino.DocObjects.RhinoObjectSelectionEventArgs e)
        {
            DebugWriteMethod();
        }

        private void OnDeselectAllObjects(object sender, Rhino.DocObjects.RhinoDeselectAllObjectsEventArgs e)
        {
            DebugWriteMethod();
        }

        private void DebugWriteMethod()
        {
        }

        /// <summary>
        /// Registers the current document with MarkersApp under its saved path, else the path held
        /// in vimexpProject.m_file_opened, else the literal "unnamed", and then starts the export
        /// command with a null argument. The command runs even when MarkersApp or the active
        /// document is missing and the registration is skipped.
        /// </summary>
        private void ExportToEvvirelClick(object sender, RoutedEventArgs e)
        {
            if (MarkersApp.Instance != null && RhinoDoc.ActiveDoc != null)
            {
                string save_doc_path = !string.IsNullOrEmpty(RhinoDoc.ActiveDoc.Path) ? RhinoDoc.ActiveDoc.Path :
                                       !string.IsNullOrEmpty(vimexpProject.m_file_opened) ? vimexpProject.m_file_opened : "unnamed";
                MarkersApp.Instance.DocumentOpened(save_doc_path);
            }
            (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdExport(null);
        }

        /// <summary>
        /// Uses the same document registration as ExportToEvvirelClick and then runs the issue
        /// tracker activation command.
        /// </summary>
        void IssueTrackerClick(object sender, RoutedEventArgs e)
        {
            if (MarkersApp.Instance != null && RhinoDoc.ActiveDoc != null)
            {
                string save_doc_path = !string.IsNullOrEmpty(RhinoDoc.ActiveDoc.Path) ? RhinoDoc.ActiveDoc.Path :
                               !string.IsNullOrEmpty(vimexpProject.m_file_opened) ? vimexpProject.m_file_opened : "unnamed";
                MarkersApp.Instance.DocumentOpened(save_doc_path);
            }
            (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdActivate();
        }

        /// <summary>
        /// Uses the same document registration and then opens the project link settings through
        /// CmdProjectLink.
        /// </summary>
        void LinkSettingsClick(object sender, RoutedEventArgs e)
        {
            if (MarkersApp.Instance != null && RhinoDoc.ActiveDoc != null)
            {
                string save_doc_path = !string.IsNullOrEmpty(RhinoDoc.ActiveDoc.Path) ? RhinoDoc.ActiveDoc.Path :
                               !string.IsNullOrEmpty(vimexpProject.m_file_opened) ? vimexpProject.m_file_opened : "unnamed";
                MarkersApp.Instance.DocumentOpened(save_doc_path);
            }
            (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdProjectLink();
        }

        /// <summary>
        /// Unlike the other buttons, this handler does not register the document and needs only
        /// MarkersApp. It does nothing while the client reports a command in progress. Otherwise it
        /// asks for a switchback link and, when the link arrives, queues the rest on MarkersApp's
        /// dispatcher, so the issue is created on the dispatcher's thread whichever thread delivers
        /// the link.
        /// </summary>
        void NewIssueClick(object sender, RoutedEventArgs e)
        {
            if (MarkersApp.Instance == null)
                return;

            try
            {
                var client = ServiceClient.Singleton.appMaster;
                AppCadMasterClient app = client as AppCadMasterClient;

                if (app != null)
                {
                    if (app.isCmdBusy)
                        return;
                    {
                        app.RequestGetSwitchbackLink(
                            switchbackLink =>
                            {
                                MarkersApp.Instance.dispatcher.BeginInvoke(
                                    System.Windows.Threading.DispatcherPriority.Normal,
                                    new Action(() =>
                                    {
                                        Switchback.ToIssue_Request issueCreated = null;

                                        // CommandNewIssueExecuted runs only when
                                        // TryCreateNewIssueRequest succeeds; a failed attempt is
                                        // dropped without a message.
                                        if (IssueTracker.TryCreateNewIssueRequest(switchbackLink, out issueCreated))
                                        {
                                            app.CommandNewIssueExecuted(issueCreated);
                                        }
                                    }));
                            });
                    }
                }
            }
            catch (Exception exception)
            {
                // Only exceptions raised while starting the request are caught here, because
                // BeginInvoke queues the dispatcher action to run after this method has returned.
                Log.Write("Exception occured during IssueTrackerButton creation: ", exception.ToString());
            }
        }
    }

}
