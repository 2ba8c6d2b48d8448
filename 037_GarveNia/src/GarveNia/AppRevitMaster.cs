/*
 * Builds the Revit client from a custom id by tagging its AppConfig as Revit version 5.0 and
 * handing that config and the exporter to the base client. On connection, the base handling runs
 * first. If the connected client is a mirror share client, its online event is then used to
 * capture the user's e-mail.
 */
using amazon;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using DorviLin;
using System.Windows;
using ralveto;
using static ralveto.Utils;
using vimexp;
namespace GarveNia
{
    class AppRevitMaster : AppCadMasterClient
    {
        public AppRevitMaster(string cadCustomId, ICadExporter cadExporter) 
            : base(GetAppConfig(cadCustomId), cadExporter)
        {}

        /// <summary>
        /// Stays null until an online message arrives, then holds the e-mail from the latest one.
        /// </summary>
        public string UserEMail { get; private set; }

        public override void OnConnected(AppClient app)
        {
            base.OnConnected(app);

            ConnectOnlineWebShare(app);
        }

        static AppConfig GetAppConfig(string cadCustomId)
        {
            AppConfig appConfig = new(cadCustomId)
            {
                type = AppType.Revit,
                major_version = 5,
                minor_version = 0
            };
            return appConfig;
        }


        private void ConnectOnlineWebShare(AppClient app) 
        { 
            // Other client types get no subscription, so UserEMail remains unset for them.
            if (app is AppShareMirrorClient mirrorService) 
            { 
                mirrorService.eventOnOnline += msgOnline => 
                { 
                    UserEMail = msgOnline.email; 
                }; 
            } 
        } 
    }
}
