/*
 * Loads a license, invites e-mail addresses to a cloud project with a role, and creates, updates
 * and lists devices, each through one call to Web.RequestTryAsync. Each method uses the reply only
 * when the result is OK and the payload is a JSON object, and parses it inside a using block so
 * the reply is disposed after parsing. Device bodies are converted with
 * ConvertToDeviceWithWebTimeZone before being serialized, and replies are converted back with
 * ConvertFromDeviceWithWebTimeZone after being deserialized. When deserializing a device reply
 * throws, ProcessAsyncExceptionInfo replaces the result info and the returned device or list stays
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using vim;
using vim.AppOp;
using ralveto;
using static amazon.lib.Result;
using System.Text.Json.Serialization;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        /// <summary>
        /// The request's result info is returned unchanged. The license is attached only after a
        /// successful object reply, and it is dropped when there is no current user because of the
        /// null-conditional call.
        /// </summary>
        public static async Task<ResultInfo> SetLicense(Context ctx, int licenseId)
        {
            var (resInfo, resProjectJson) = await Web.RequestTryAsync(ctx, Web.Methods.licenseGet,
                new[] { Web.LICENSE_ID_TAG, licenseId.ToString() })
                .ConfigureAwait(false);

            if (resInfo.IsOk && resProjectJson != null && resProjectJson.Data.ValueKind == JsonValueKind.Object)
                using (resProjectJson)
                {
                    UserInfo.License license = new UserInfo.License();
                    license.Set(resProjectJson.Data);
                    UserInfo.CurrentUser?.SetLicense(license);
                }

            return resInfo;
        }

        public static async Task<(ResultInfo, ProjectTeamRoleInviteResult)> InviteRequestToProject(Context ctx, IList<string> emails, ralveto.ProjectReference projectReference, int role_id)
        {
            // A reference that is not a cloud project is rejected before any request is made, and
            // the result object is null rather than empty.
            if (!projectReference.IsCloudProject())
                return (new ResultInfo(INVALID_PROJECT_NAME), null);

            var (res, projectJson) = await Web.RequestTryAsync(ctx,
                                Web.Methods.projectTeamRoleInvite,
                                new[] { Web.PROJECT_ID_TAG, projectReference.BucketName,
                                        "role_id", role_id.ToString(),
                                        "invitations", JsonSerializer.Serialize(emails) })
                                .ConfigureAwait(false);

            // The result is created before the reply is checked, so a failed request still returns
            // an empty result, with the failure carried in res.
            ProjectTeamRoleInviteResult result = new ProjectTeamRoleInviteResult();

            if (res.IsOk && projectJson != null && projectJson.Data.ValueKind == JsonValueKind.Object)
                using (projectJson)
                {
                    JsonElement data = projectJson.Data;
                    // Any field missing from the reply keeps its default value, and the slot
                    // counts are read only when a "slots" object is present.
                    data.TryGetValue("link", out result.link);
                    if (data.TryGetValue("slots", out JsonElement slots))
                    {
                        slots.TryGetValue("busy", out result.slots_busy);
                        slots.TryGetValue("total", out result.slots_total);
                    }
                    // The order of these calls sets the order of the members list: invited entries
                    // first, then added, guests and changed, each tagged with its category.
                    parseProjectTeamRoleInviteResult("invited", ProjectTeamRoleInviteResult.Member.Category.Invited);
                    parseProjectTeamRoleInviteResult("added", ProjectTeamRoleInviteResult.Member.Category.Added);
                    parseProjectTeamRoleInviteResult("guests", ProjectTeamRoleInviteResult.Member.Category.Guests);
                    parseProjectTeamRoleInviteResult("changed", ProjectTeamRoleInviteResult.Member.Category.Changed);
                    void parseProjectTeamRoleInviteResult(string tag, ProjectTeamRoleInviteResult.Member.Category cat)
                    {
                        // A tag missing from the reply adds nothing. Entries that are not strings
                        // are logged and skipped, so one odd entry does not drop the rest.
                        if(data.TryGetValue(tag, out JsonElement jemails))
                            foreach(var email in jemails.EnumerateArray())
                                if(email.TryGetString(out string str))
                                    result.members.Add(new ProjectTeamRoleInviteResult.Member{ category = cat, email = str});
                                else
                                    Log.Write($"exotic email in invite answer : {email}");
                    }
                }

            return (res, result);
        }

        public static async Task<(ResultInfo, Device)> CreateDevice(Device device, Context ctx)
        {
            Device result = null;

            var content = new Web.SendRequestAsyncArgs(true)
            {
                contentString = JsonSerializer.Serialize(device.ConvertToDeviceWithWebTimeZone()),
                contentType = "application/json",
            };

            var (res, devJson) = await Web.RequestTryAsync(ctx, Web.Methods.deviceCreate, content).ConfigureAwait(false);

            if (res.IsOk && devJson != null && devJson.Data.ValueKind == JsonValueKind.Object)
                using (devJson)
                {
                    try
                    {
                        result = JsonSerializer.Deserialize<Device>(devJson.Data).ConvertFromDeviceWithWebTimeZone();
                    }
                    catch (Exception e)
                    {
                        // A reply that arrives but cannot be deserialized is still reported as a
                        // failure, because res is overwritten and result stays null.
                        res = RevisionControl.ProcessAsyncExceptionInfo(e);
                    }
                }
            return (res, result);
        }

        public static async Task<(ResultInfo, Device)> EditDevice(Device device, Context ctx)
        {
            Device result = null;

            var content = new Web.SendRequestAsyncArgs(true)
            {
                contentString = JsonSerializer.Serialize(device.ConvertToDeviceWithWebTimeZone()),
                contentType = "application/json",
            };

            // The device id is passed as the value paired with PROJECT_UUID_TAG, next to the same
            // converted JSON body that CreateDevice sends.
            var (res, devJson) = await Web.RequestTryAsync(ctx, Web.Methods.deviceUpdate, content, Web.PROJECT_UUID_TAG, device.deviceId).ConfigureAwait(false);

            if (res.IsOk && devJson != null && devJson.Data.ValueKind == JsonValueKind.Object)
                using (devJson)
                {
                    try
                    {
                        result = JsonSerializer.Deserialize<Device>(devJson.Data).ConvertFromDeviceWithWebTimeZone();
                    }
                    catch (Exception e)
                    {
                        res = RevisionControl.ProcessAsyncExceptionInfo(e);
                    }
                }
            return (res, result);
        }

        public static async Task<(ResultInfo, List<Device>)> FetchDevices(Context ctx)
        {
            List<Device> result = null;

            var (res, devJson) = await Web.RequestTryAsync(ctx, Web.Methods.devicesList, Array.Empty<string>()).ConfigureAwait(false);

            JsonElement j = default;
            // The device array is read from a nested "data" property of the reply object. When
            // that property is missing, the whole block is skipped and a null list is returned
            // with res still OK.
            if (res.IsOk && devJson != null && devJson.Data.ValueKind == JsonValueKind.Object
                && devJson.Data.TryGetValue("data", out j))
                using (devJson)
                {
                    try
                    {
                        // An empty array yields an empty list, which differs from the null
                        // returned on a missing property or a failed parse.
                        result = JsonSerializer.Deserialize<List<Device>>(j).Select(x => x.ConvertFromDeviceWithWebTimeZone()).ToList();
                    }
                    catch (Exception e)
                    {
                        res = RevisionControl.ProcessAsyncExceptionInfo(e);
                    }
                }
            return (res, result);
        }
    }
}
