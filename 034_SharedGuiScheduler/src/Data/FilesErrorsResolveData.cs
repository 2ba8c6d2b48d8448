/*
 * Carries a resolve type, fixed once the object is initialized, with old and new paths and the
 * affected file names, which stay settable.
 */
using System.Collections.Generic;
using SharedGui.Scheduler.Data.Type;

namespace SharedGui.Scheduler.Data;

public class FilesErrorsResolveData
{
    public FilesErrorsResolveType ResolveType { get; init; }
    
    public string NewPath { get; set; }
    
    public string OldPath { get; set; }

    public IEnumerable<string> Filenames { get; set; }
}
