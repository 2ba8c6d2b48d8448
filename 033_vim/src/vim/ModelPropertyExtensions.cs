/*
 * Finds a ModelProperty in a sequence by the static id of an attribute and reads its string, blob
 * or numeric value. Each TryGet overload goes through FindOrDefault, and the attribute class
 * passed in picks which value property is read.
 */
namespace vim
{
    public static class ModelPropertyExtensions
    {
        /// <summary>
        /// These three empty subclasses only select a TryGet overload; they add no members.
        /// </summary>
        public class BlobAttrib : ralveto.db.Attrib { }
        public class LongAttrib : ralveto.db.Attrib { }
        public class StringAttrib : ralveto.db.Attrib { }

        public static ModelProperty FindOrDefault(this System.Collections.Generic.IEnumerable< ModelProperty > mpd, ralveto.db.AttribBase attrib)
        {
            var definitionId = ralveto.db.EntityAttributes.GetStaticIdOfAttribute(attrib);
            // Returns the first match, so later entries with the same id are ignored; returns null
            // when none match.
            return System.Linq.Enumerable.FirstOrDefault(mpd, item => item.EntityAttributeDefinitionId == definitionId);
        }

        public static bool TryGet(this System.Collections.Generic.IEnumerable< ModelProperty > mpd, StringAttrib attrib, out string value)
        {
            var mp = FindOrDefault(mpd, attrib);
            if(mp != null)
            {
                value = mp.StringValue;
                // True means a match was found, even when its StringValue is null.
                return true;
            }

            value = null;
            return false;
        }

        public static bool TryGet(this System.Collections.Generic.IEnumerable< ModelProperty > mpd, BlobAttrib attrib, out byte[] value)
        {
            var mp = FindOrDefault(mpd, attrib);
            if(mp != null)
            {
                value = mp.BlobValue;
                return true;
            }

            value = null;
            return false;
        }

        public static bool TryGet(this System.Collections.Generic.IEnumerable< ModelProperty > mpd, LongAttrib attrib, out long value)
        {
            var mp = FindOrDefault(mpd, attrib);
            if(mp != null)
            {
                value = mp.NumericValue;
                return true;
            }

            // A miss gives 0, so a stored zero is told apart only by the return value.
            value = 0;
            return false;
        }
    }
}
