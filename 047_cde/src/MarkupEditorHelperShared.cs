/*
 * Decides whether a markup editor has changes. A changed screenshot gives true and a missing
 * current layer gives false. Otherwise the texture, crop and markup callbacks run in that order
 * and stop at the first true.
 */
using System;
using ralveto;
using vim;


public static class MarkupEditorHelperShared
{
    public static bool CheckHasChangesStartegy(bool screenshotChanged, bool hasCurrentLayer, Func<bool> checkForDifferentTextures,
        Func<bool> isCropped, Func<bool> hasMarkups)
    {
        if (screenshotChanged)
        {
            return true;
        }

        if (!hasCurrentLayer)
        {
            return false;
        }

        if (checkForDifferentTextures())
        {
            return true;
        }
        
        if (isCropped())
        {
            return true;
        }
        
        return hasMarkups();
    }
}
