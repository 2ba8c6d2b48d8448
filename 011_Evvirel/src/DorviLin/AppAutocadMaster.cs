namespace DorviLin
{
    public class AppAutocadMaster : AppCadMasterClient, ICadViewerLink // the core's viewer mirror tells it about the linked viewer
    {
        /// <summary>
        /// Reports itself to the service as version 5.0 of the given app type, passing null as the
        /// second base argument.
        /// </summary>
        public AppAutocadMaster(AppType app_type, string cad_custom_id) : base(new AppConfig(cad_custom_id) { type = app_type, major_version = 5, minor_version = 0 }, null) { }
    }
}
