namespace Evvirel.Config {
    /// <summary>
    /// GetCadLocation must not touch the file system. Callers handle directory creation.
    /// </summary>
    public interface IApplicationConfig
    {
        // Return special download location for cads. 
        // Should NOT create or check existance of target directory (see FileAccess.getExpectedFilePath)
        // Signature generates null id (see: FileAccess::getExpectedFilePath)
        string GetCadLocation(string cadFullId);
    }
}
