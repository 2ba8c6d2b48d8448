namespace ralveto.Utility
{
    public static class UnitTransformExtensions
    {
        
        /// <summary>
        /// Transforms a matrix into world or revit coordinates (rotation, translation)
        /// </summary>
        public static Matrix4 MatrixConvert(this vim.UnitTransform unitTransform, Matrix4 src, bool fromWorld) {
            // Convert translation from feet into scene defined units (Meters)
            var transform = new vim.Transform_d(src);
            transform.BasisX = unitTransform.VectorConvert(transform.BasisX, fromWorld);
            transform.BasisY = unitTransform.VectorConvert(transform.BasisY, fromWorld);
            transform.BasisZ = unitTransform.VectorConvert(transform.BasisZ, fromWorld);
            transform.Orig = unitTransform.PointConvert(transform.Orig, fromWorld);
            return transform.ToMatrix4();
        }

    }

}
