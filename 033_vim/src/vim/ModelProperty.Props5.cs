// Written for the build: vim.ModelProperty.CreateFrom, the persistent property made from one
// attribute value of the local project (ralveto.Project.Props5.AttribValue, Project-Cad.cs).
namespace vim
{
    public partial class ModelProperty
    {
        public static ModelProperty CreateFrom(ralveto.Project.Props5.AttribValue attribValue)
        {
            var value = attribValue.Value;
            return new ModelProperty
            {
                EntityAttributeDefinitionId = ralveto.db.EntityAttributes.GetStaticIdOfAttribute(attribValue.Attrib),
                NumericValue = value?.Long ?? 0,
                DoubleValue = value?.Double ?? 0,
                StringValue = value?.String,
                BlobValue = value?.Blob,
            };
        }
    }
}
