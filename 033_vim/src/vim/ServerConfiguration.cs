/*
 * Serializable shapes for a server node and its service endpoints: each endpoint has host, port,
 * protocol and buckets, whose names can be looked up by id.
 */
using System.Collections.Generic;

namespace vim
{
	[System.Serializable]
	public class ServerInfo
	{
		public string host { get; set; }
		public int port { get; set; }
		public string id { get; set; }
		public string protocol { get; set; }
		public List<Bucket> buckets { get; set; }
		/// <summary>
		/// True only when host is non-empty; port is not checked.
		/// </summary>
		public bool Ready => !string.IsNullOrEmpty(host);

		[System.Serializable]
		public class Bucket
		{
			public string id { get; set; }
			public string name { get; set; }
			public string Name => name;
		}

		public string GetBucketName(string id)
		{
			if (buckets == null)
				return null;

			foreach (var d in buckets)
			{
				// Case-insensitive, and the first matching bucket wins, so "ABC" finds id "abc".
				if (string.Compare(d.id, id, ignoreCase: true) == 0)
					return d.Name;
			}
			
			return null;
		}
	}

	[System.Serializable]
	public class Urls
	{
		public ServerInfo api {get; set;}
		public ServerInfo notifier {get; set;}
		public ServerInfo ntp {get; set;}
		public ServerInfo storage {get; set;}
	}

	[System.Serializable]
	public class ServerNode
	{
        public string id { get; set; }
		public string name { get; set; }
		public Urls services { get; set; }

        public Urls urls => services;
		/// <summary>
		/// Requires services to be set; otherwise reading this throws.
		/// </summary>
		public ServerInfo apiUrl => services.api;
	}
}
