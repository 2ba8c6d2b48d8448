/*
 * Models one properties preset: a GUID, a name, a share flag and a list of favorite attributes,
 * copied from a vim FavoriteAttrib by ApplyData and back into one by ToVimFavAttrib.
 * RefreshPropertiesNameAndCategories rewrites display names of attributes in user categories and
 * flags changes through IsDirty for the controller to push. A lazily created static default preset
 * is read-only, and TryBuildDefaultPreset fills it asynchronously with the scene's name and type
 * attributes. CaptionComparer orders IHasCaption items by caption in natural order.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using aux;
using vim;
using Project = ralveto.Project;
using ralveto.db;

public class PropertiesPresetData
{
    /// <summary>
    /// Stays Guid.Empty from the name-only constructor. ToVimFavAttrib replaces it when the API has
    /// no loaded preset with this GUID.
    /// </summary>
    public Guid GUID;
    public bool CanBeEdited { get; private set; } = true;
    public bool IsShared;
    public string Name;
    public List<FavoriteAttrib.Attrib> attribs = new List<FavoriteAttrib.Attrib>();
    /// <summary>
    /// Set by RefreshPropertiesNameAndCategories and cleared only by the controller once it has
    /// queued the update.
    /// </summary>
    public bool IsDirty;

    /// <summary>
    /// Cache of user attributes keyed by category internal name. It is cleared when each refresh
    /// ends, so lookups are shared only within one call.
    /// </summary>
    private Dictionary<string, List<UserAttrib>> userAttribsBuffer;

    public PropertiesPresetData(FavoriteAttrib att)
    {
        ApplyData(att);
    }

    public PropertiesPresetData(string name)
    {
        GUID = Guid.Empty;
        Name = name;
        attribs = new List<FavoriteAttrib.Attrib>();
        IsShared = false;
    }

    /// <summary>
    /// The GUID comes from a FavoriteAttrib created only for that purpose. The list is stored, not
    /// copied, so later changes to the caller's list show up here.
    /// </summary>
    public PropertiesPresetData(string name, List<FavoriteAttrib.Attrib> properties)
    {
        GUID = new FavoriteAttrib(name).GUID;
        Name = name;
        attribs = properties;
        IsShared = false;
    }

    /// <summary>
    /// Refills the existing attribs list rather than replacing it, and treats every share value
    /// other than SHARED as not shared.
    /// </summary>
    public void ApplyData(FavoriteAttrib att)
    {
        GUID = att.GUID;
        Name = att.Name;
        attribs.Clear();

        if (att.Attribs != null)
        {
            attribs.AddRange(att.Attribs);
        }

        this.IsShared = att.share == FavoriteAttrib.ShareEnum.SHARED;
    }

    /// <summary>
    /// Reuses the loaded API object if one exists; otherwise it creates one and adopts its GUID, so
    /// this object's GUID can change here. Attributes are copied into a new list, so later local
    /// edits do not alter the returned object.
    /// </summary>
    public FavoriteAttrib ToVimFavAttrib()
    {
        var vimPreset = vim.Marker.api.FavoriteAttribs.GetLoaded(GUID);
        if (vimPreset == null)
        {
            vimPreset = new FavoriteAttrib(Name);
            GUID = vimPreset.GUID;
        }
        else
        {
            vimPreset.Name = Name;
        }

        vimPreset.Attribs = new List<FavoriteAttrib.Attrib>(attribs);
        vimPreset.share = IsShared ? FavoriteAttrib.ShareEnum.SHARED : FavoriteAttrib.ShareEnum.NONE;

        return vimPreset;
    }

    /// <summary>
    /// For each attribute whose category_name matches a user category's Internal value, it sets the
    /// category display name to the category's Value. The attribute display name comes from the
    /// project's user attributes, or is empty if none has that name. IsDirty is only ever raised
    /// here, never cleared.
    /// </summary>
    public void RefreshPropertiesNameAndCategories(List<Project.Props5.Search.PropertyCondition.NameType> userCategories)
    {
        bool dirty = false;

        if (userAttribsBuffer == null)
        {
            userAttribsBuffer = new Dictionary<string, List<UserAttrib>>();
        }

        using (RefreshNamesHelper helper = new RefreshNamesHelper(userAttribsBuffer, userCategories))
        {
            foreach (FavoriteAttrib.Attrib attrib in attribs)
            {
                var cat = userCategories.Find(c => c.Internal.Equals(attrib.category_name));
                if (cat != null)
                {
                    string newCategoryDisplayName = cat.Value;
                    string newAttribDisplayName = helper.GetNameOfUserAttrib(cat, attrib.name);

                    if (attrib.category_display_name != newCategoryDisplayName ||
                        attrib.display_name != newAttribDisplayName)
                    {
                        dirty = true;
                    }

                    attrib.category_display_name = newCategoryDisplayName;
                    attrib.display_name = newAttribDisplayName;
                }
            }
        }

        if (dirty)
        {
            IsDirty = true;
        }
    }

    public bool HasProp(AttribBase att)
    {
        return attribs.Exists(a => PropertiesPresetController.IsFavAttribEqualsToAttribBase(a, att));
    }

    /// <summary>
    /// Looks up user attributes per category through the shared dictionary, and clears it on
    /// Dispose.
    /// </summary>
    private class RefreshNamesHelper : IDisposable
    {
        Dictionary<string, List<UserAttrib>> dict;

        List<Project.Props5.Search.PropertyCondition.NameType> userCats;

        public RefreshNamesHelper(Dictionary<string, List<UserAttrib>> dict, List<Project.Props5.Search.PropertyCondition.NameType> categories)
        {
            this.dict = dict;
            this.userCats = categories;
        }

        public string GetNameOfUserAttrib(Project.Props5.Search.PropertyCondition.NameType nameType, string propName)
        {
            List<UserAttrib> attribs = null;

            //Try find something in buffer
            if (dict.ContainsKey(nameType.Internal))
            {
                attribs = dict[nameType.Internal];
            }

            //If not create new and ask from project
            else
            {
                attribs = new List<UserAttrib>();

                // When no project or UserProps is available, the empty list stays and is cached,
                // so every property in that category resolves to an empty display name.
                LoadedProject.Instance?.UserProps?.GetAttribs(nameType, out attribs);

                dict[nameType.Internal] = attribs;
            }

            var attrib = attribs.Find(att => att.name.Equals(propName));
            return attrib?.display_name ?? "";
        }

        public void Dispose()
        {
            dict.Clear();
        }
    }

    private static PropertiesPresetData defaultPreset;
    /// <summary>
    /// Created once with CanBeEdited false, so the controller's edit paths skip it. Its Guid.Empty
    /// GUID is cleared from prefs rather than stored.
    /// </summary>
    public static PropertiesPresetData DefaultPreset
    {
        get
        {
            if (defaultPreset == null)
            {
                defaultPreset = new PropertiesPresetData(UserText.Default)
                {
                    CanBeEdited = false,
                };
            }
            return defaultPreset;
        }
    }

    /// <summary>
    /// Reports true only after the scene's name category is found and its attribute request
    /// succeeds. The default's attributes are cleared once that request answers, even if the result
    /// is not OK. An invalid scene, a failed category request or a missing name category reports
    /// false.
    /// </summary>
    public static void TryBuildDefaultPreset(Action<bool> callback)
    {
        if (ProjectHelperShared.IsSceneDescriptionValid)
        {
            SceneProps.Instance.RequestCategories(result =>
            {
                if (result.Result == SceneBuilder.TreeModelResult.OK)
                {
                    string nwName = ralveto.db.EntityAttributes.NwNameAttrib.category_name;
                    foreach (var cat in result.Categories)
                    {
                        if (cat.Internal == nwName)
                        {
                            SceneProps.Instance.RequestAttribs(cat, attribsResult =>
                            {
                                PropertiesPresetData.DefaultPreset.attribs.Clear();

                                foreach (var att in attribsResult.Attribs)
                                {
                                    if (att.name == ralveto.db.EntityAttributes.NwNameAttrib.name ||
                                        att.name == ralveto.db.EntityAttributes.NwTypeAttrib.name)
                                    {
                                        PropertiesPresetData.DefaultPreset.attribs.Add(new FavoriteAttrib.Attrib(att));
                                    }
                                }
                                callback?.Invoke(attribsResult.Result == SceneBuilder.TreeModelResult.OK);
                            }, null, 0d);
                            // Returning here stops the outer callback from also reporting false
                            // once the matching category's request is under way.
                            return;
                        }
                    }
                }
                callback?.Invoke(false);
            }, null, 0d);
            return;
        }

        callback?.Invoke(false);
    }
}

#region CaptionComparer
/// <summary>
/// Null items are compared by a null caption.
/// </summary>
public sealed class CaptionComparer : System.Collections.Generic.IComparer<IHasCaption>
{
    public static readonly CaptionComparer Instance = new CaptionComparer();

    public int Compare(IHasCaption x, IHasCaption y)
    {
        return aux.NaturalOrderComparer.Instance.Compare(x?.Caption, y?.Caption);
    }
}
#endregion
