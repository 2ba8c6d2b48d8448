// Written for the build: the user capabilities amazon.lib.RevisionControl.UpdateUserLicensesAsync stores
// (vim.UserInfo.CurrentUserCaps.capaLicences, from the getMetaInfo answer); no file of the tree declares
// them. The licence list is handed on to the signed-in user, whose GetLicenses() the licence screens read.
using System.Text.Json;

namespace vim
{
    public partial class UserInfo
    {
        public static UserCaps CurrentUserCaps { get; } = new UserCaps();

        public class UserCaps
        {
            JsonElement? _capaLicences;

            /// <summary>The licences of the signed-in user: an object with "entities" or a plain array of licences.</summary>
            public JsonElement? capaLicences
            {
                get => _capaLicences;
                set
                {
                    _capaLicences = value;
                    var user = CurrentUser;
                    if (user == null || value == null)
                        return;
                    if (value.Value.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var jLic in value.Value.EnumerateArray())
                        {
                            var lic = new License();
                            lic.Set(jLic);
                            user.SetLicense(lic);
                        }
                    }
                    else
                        user.SetLicenses(value.Value);
                }
            }
        }
    }
}
