/*
 * Builds web addresses from a server node's API host: the workspace host is the API address with
 * "api." swapped for "ws.", and the project and redirect links extend these with paths.
 */
using vim;
using System;

namespace aux
{
    public static class WebHelper
    {
        public static string GetWorkspaceUrl(this ServerNode serverNode)
        {
            // Replace swaps every occurrence of "api.", not only a leading subdomain.
            return serverNode.GetApiUrl().Replace("api.", "ws.");
        }

        public static string GetApiUrl(this ServerNode serverNode)
        {
            var url = serverNode.apiUrl;
            return url.protocol + "://" + url.host;
        }

        /// <returns>
        /// Project base url in format: "{workspaceUrl}/license/{licenseId}/project/{projectId}"
        /// </returns>
        public static string GetProjectBaseUrl(ServerNode serverNode, ralveto.Project project)
        {
            var licenseId = project.Params.license_id;
            var projectId = ProjectHelperShared.Id(project);
            return serverNode.GetWorkspaceUrl() + $"/license/{licenseId}/project/{projectId}";
        }

        public static string GenerateWorkspaceRedirectUrl(UserInfo userInfo, string targetUrl)
        {
            var uuid = userInfo.Uuid;
            var wsUrl = userInfo.ServerRegion.GetWorkspaceUrl();
            // targetUrl is escaped here and again inside urlTarget below, so it is double-encoded
            // in the final address.
            var urlTarget = wsUrl + "/validateUser/" + uuid + "?next_path=" + Uri.EscapeDataString(targetUrl);
            // urlTarget is escaped as a whole, so its "?next_path=" stays inside the outer url
            // parameter.
            return userInfo.ServerRegion.GetApiUrl() + "/v5/region/redirect?url=" + Uri.EscapeDataString(urlTarget);
        }
    }
}
