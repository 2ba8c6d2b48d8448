/*
 * CDEItemFlags are bit flags: AvailableOffline is 1, Has2DSheet is 2 and ALL is 3. The read-only
 * folder cache is looked up by ID and raises OnFolderAdded, and folder loaders report success or a
 * ResultInfo error through events.
 */
namespace cde.util;

using System;
using loader;
using amazon.lib;

[Flags]
public enum CDEItemFlags
{
    NONE = 0,
    AvailableOffline = 1,
    Has2DSheet = 2,
    ALL = 3,
}

public interface IFoldersCacheReadOnly
{
    event Action OnFolderAdded;
}
public interface IFoldersCacheReadOnly<ID, FOLDER> : IFoldersCacheReadOnly
{
    bool TryGetValue(ID id, out FOLDER folder);
}

public interface IFolderLoader<T> : ILoaderProcess
{
    event Action<T, bool> OnSuccess;
    event Action<ResultInfo> OnError;
    void Dispose();
}
