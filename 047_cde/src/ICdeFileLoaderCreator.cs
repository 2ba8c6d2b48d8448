/*
 * Factory whose Create returns a loader for a CDE file-with-version result.
 */
using loader;
using amazon.lib;

public interface ICdeFileLoaderCreator
{
    ILoader<ICdeFileWithVersionResult> Create();
}
