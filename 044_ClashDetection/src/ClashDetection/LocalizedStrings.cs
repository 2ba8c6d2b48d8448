/*
 * Builds a struct holding every user-facing caption for clash detection and issue-tracker sync by
 * looking up each text once through aux.UserText.GetLocalizedString. Callers get all captions from
 * one call to Get. Several entries carry {0}/{1} placeholders in .NET composite-format style, so
 * whoever fills them must pass the matching number of arguments. For example, clashDetectionXofY
 * filled with 2 and 5 reads "Clash detection, 2 test out of 5."
 */
namespace ClashDetection
{
    public struct LocalizedStrings
    {
        /// <summary>
        /// Only Get fills the fields; new LocalizedStrings() or default leaves every field null.
        /// Lookups run on each call, so the texts reflect whatever language is active at that
        /// moment.
        /// </summary>
        public static LocalizedStrings Get()
        {
            var strings = new LocalizedStrings();
            strings.clashDetection = aux.UserText.GetLocalizedString("Clash detection.");
            strings.clashDetectionXofY = aux.UserText.GetLocalizedString("Clash detection, {0} test out of {1}.");
            strings.syncToIT = aux.UserText.GetLocalizedString("Sync clashes with issue tracker.");
            strings.syncToITXofY = aux.UserText.GetLocalizedString("Sync clashes with issue tracker, {0} test out of {1}.");
            strings.runAndSync = aux.UserText.GetLocalizedString("Clash detection and sync to issue tracker.");
            strings.runAndSyncXofY = aux.UserText.GetLocalizedString("Clash detection and sync to issue tracker, {0} test out of {1}.");

            strings.loadingIssues = aux.UserText.GetLocalizedString("Loading issues...");
            strings.detecting = aux.UserText.GetLocalizedString("Detecting:");
            // One placeholder: the count of new clashes.
            strings.newClashesFound = aux.UserText.GetLocalizedString("{0} new clashes found.");
            // Two placeholders in order: total clashes, then new ones, so 12 and 3 give "12
            // clashes found, 3 are new."
            strings.clashesFoundSomeNew = aux.UserText.GetLocalizedString("{0} clashes found, {1} are new.");
            strings.grouping = aux.UserText.GetLocalizedString("Grouping...");
            strings.closingUpdatingIssues = aux.UserText.GetLocalizedString("Closing/updating existing clash issues...");
            strings.runningAdvancedAutomation = aux.UserText.GetLocalizedString("Running advanced automation...");

            strings.closingUpdatingIssuesScreenshots = aux.UserText.GetLocalizedString("ClashDetection.Notification.Issues.UpdatingScreenshotFormat");
            // Placeholders are progress then total, for example 4 and 10 give "Creating new
            // issues: 4 out of 10...".
            strings.creatingNewIssues = aux.UserText.GetLocalizedString("Creating new issues: {0} out of {1}...");
            strings.processing = aux.UserText.GetLocalizedString("Processing...");
            return strings;
        }

        public string clashDetection;
        public string clashDetectionXofY;

        public string loadingIssues;
        public string detecting;
        public string grouping;

        public string closingUpdatingIssues;
        public string closingUpdatingIssuesScreenshots;
        public string runningAdvancedAutomation;

        public string newClashesFound;
        public string clashesFoundSomeNew;

        public string syncToIT;
        public string syncToITXofY;
        public string creatingNewIssues;

        public string processing;
        public string runAndSync;
        public string runAndSyncXofY;
    }
}
