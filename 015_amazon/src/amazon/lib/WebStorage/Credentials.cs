/*
 * Immutable set of temporary access keys, checked for completeness on construction.
 */
using System;
using System.Text.Json;
using Web = amazon.lib.Web;

namespace amazon.lib.WebStorage
{
    #region types

    public class Credentials
    {
        public string AccessKeyId { get; private set; }
        public string SecretAccessKey { get; private set; }
        public string SessionToken { get; private set; }

        /// <summary>
        /// The properties are assigned before the check, but any null, empty or whitespace part
        /// throws ArgumentException, so callers never receive a partly blank instance.
        /// </summary>
        public Credentials ( string accessKeyId, string secretAccessKey, string sessionToken )
        {
            this.AccessKeyId = accessKeyId;
            this.SecretAccessKey = secretAccessKey;
            this.SessionToken = sessionToken;

            if ( string.IsNullOrWhiteSpace ( accessKeyId)
                || string.IsNullOrWhiteSpace ( secretAccessKey ) 
                || string.IsNullOrWhiteSpace (sessionToken) )
                throw new ArgumentException ("Empty or null");
        }
    }
    #endregion


}
