/*
 * Displays an issue's creation date as read-only text with no edit handler. The stored time is
 * converted to local time and formatted as day, abbreviated month and four-digit year in the
 * current localization culture, so the month name follows the user's language.
 */
using System.Globalization;
using aux;
using Localization;
using vim;

namespace info
{
    public sealed class IssueCreatedSingleInfo : SingleInfoField<IssueInfoData.CommonInfo>
    {
        private readonly Marker data;

        public IssueCreatedSingleInfo(MarkerComponent issue)
        {
            data = issue.data;
            Init();
        }

        public override bool HasData => true;

        public override string GetFieldName() { return UserText.Created; }
        protected override IssueInfoData.CommonInfo BuildViewData() => GetViewData(data);

        private static IssueInfoData.CommonInfo GetViewData(Marker data)
        {
            CultureInfo culture = LocalizationImpl.Instance.CurrentCulture;
            string createdString = data.Created.ToLocalTime().ToString("dd/MMM/yyyy", culture);
            return new IssueInfoData.CommonInfo
            {
                mode = IssueInfoData.ViewMode.NORMAL,
                style = IssueInfoData.CommonInfo.Style.Normal,
                text = createdString,
            };
        }
    }
}
