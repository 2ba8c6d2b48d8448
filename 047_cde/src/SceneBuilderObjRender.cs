/*
 * Identifies a rendered object by the index of its CAD part instance and its object index within
 * that instance, and attaches that ID to a render object.
 */
using System;

public sealed partial class SceneBuilder
{

    public struct ObjID : IEquatable<ObjID>
    {
        int indxInstanceCadPart;
        int indxObj;
        public int IndxInstanceCadPart { get { return indxInstanceCadPart; } }
        public int IndxObj { get { return indxObj; } }
        /// <summary>
        /// Part instance index 0 is not valid; object index 0 is.
        /// </summary>
        public bool IsValid { get { return indxInstanceCadPart > 0 && indxObj >= 0; } }
        public bool Equals(ObjID other)
        {
            return other.indxInstanceCadPart == indxInstanceCadPart && other.indxObj == indxObj;
        }

        public override int GetHashCode()
        {
            // Multiply-xor mixing of both indices, consistent with Equals on the same two fields.
            return unchecked(((int)2166136261 * 16777619) ^ indxInstanceCadPart) * 16777619 ^ indxObj;
        }

        public ObjID(int indxInstanceCadPart, int indxObj)
        {
            this.indxInstanceCadPart = indxInstanceCadPart;
            this.indxObj = indxObj;
        }

        public override string ToString()
        {
            // Formats as part.object, for example 3.7.
            return $"{IndxInstanceCadPart}.{indxObj}";
        }
    }

    public class ObjRender : Obj
    {
        public ObjID ObjId { get; private set; }

        public ObjRender(ObjID ObjId)
        {
            this.ObjId = ObjId;
        }
    }
}
