using System.Collections.Generic;

namespace ralveto.db
{
    /// <summary>
    /// ModelPersisntentAttribs attributes of a model that should be persistent in the processed onto the root chunk.
    /// </summary>
    public static class ModelPersistentAttribs
    {
        /// <summary>
        /// Order follows the declaration below; the list reads the EntityAttributes fields, so
        /// using it triggers that class's static constructor.
        /// </summary>
        public static readonly IReadOnlyList<AttribBase> Attribs = new List<AttribBase>
        {
            EntityAttributes.NwFileNameAttrib,               
            EntityAttributes.NwSourceFileNameAttrib,      
            EntityAttributes.EvvirelExportTimeStampAttrib,
            EntityAttributes.EvvirelExportAuthorAttrib,
            EntityAttributes.EvvirelExportVersionAttrib,
            EntityAttributes.EvvirelModelModifiedDate,  
            EntityAttributes.EvvirelModelState,         
            EntityAttributes.EvvirelSourceModelHash,    
            EntityAttributes.EvvirelExportLogicVersionAttrib
        };
    }
}
