// Stand-in for Windows.UI.Notifications (Windows Runtime toasts): templates are the toast XML
// documents, and a notifier keeps the toasts it was asked to show (no desktop to show them on).
using System.Collections.Generic;
using Windows.Data.Xml.Dom;

namespace Windows.UI.Notifications
{
    public enum ToastTemplateType
    {
        ToastImageAndText01 = 0,
        ToastImageAndText02 = 1,
        ToastImageAndText03 = 2,
        ToastImageAndText04 = 3,
        ToastText01 = 4,
        ToastText02 = 5,
        ToastText03 = 6,
        ToastText04 = 7
    }

    public sealed class ToastNotification
    {
        public ToastNotification(XmlDocument content) => Content = content;
        public XmlDocument Content { get; }
    }

    public sealed class ToastNotifier
    {
        internal ToastNotifier(string applicationId) => ApplicationId = applicationId;
        public string ApplicationId { get; }
        public void Show(ToastNotification notification)
        {
            lock (ToastNotificationManager.Shown) ToastNotificationManager.Shown.Add(notification);
        }
    }

    public static class ToastNotificationManager
    {
        /// <summary>The toasts shown in this process, oldest first.</summary>
        public static readonly List<ToastNotification> Shown = new List<ToastNotification>();

        public static ToastNotifier CreateToastNotifier(string applicationId) => new ToastNotifier(applicationId);

        public static XmlDocument GetTemplateContent(ToastTemplateType type)
        {
            int texts;
            switch (type)
            {
                case ToastTemplateType.ToastText01:
                case ToastTemplateType.ToastImageAndText01:
                    texts = 1; break;
                case ToastTemplateType.ToastText02:
                case ToastTemplateType.ToastText03:
                case ToastTemplateType.ToastImageAndText02:
                case ToastTemplateType.ToastImageAndText03:
                    texts = 2; break;
                default:
                    texts = 3; break;
            }
            var xml = "<toast><visual><binding template=\"" + type + "\">";
            for (var i = 1; i <= texts; i++) xml += "<text id=\"" + i + "\"></text>";
            xml += "</binding></visual></toast>";
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }
    }
}
