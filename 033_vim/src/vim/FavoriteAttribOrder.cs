/*
 * Encodes an attribute ordering as Base64 text over its protobuf bytes and decodes it back.
 * FromBase64String returns null on null or empty input and on any failure.
 */
using System;
using System.Buffers;
using Microsoft.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public partial class FavoriteAttribOrder
    {
        public string ToBase64String()
        {
            return Convert.ToBase64String(FavoriteAttribOrder.SerializeToBytes(this));
        }

    	public static FavoriteAttribOrder FromBase64String(string base64String)
    	{
    	    try 
    	    {
    	        if (string.IsNullOrEmpty(base64String))
    	            return null;

    	        return FavoriteAttribOrder.Deserialize(Convert.FromBase64String(base64String));
    	    }
    	    catch(Exception e)
    	    {
    	        // Bad Base64 and malformed protobuf both end here, so callers can't tell them
    	        // apart.
    	        amazon.lib.Log.Write("Error parsing FavoriteAttribOrder : {0}", e.Message);
    	        return null;
    	    }
    	}
    }
}
