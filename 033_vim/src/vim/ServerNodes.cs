using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace vim
{
    /// <summary>
    /// Serialized as-is, so field names are the wire format.
    /// </summary>
    [Serializable]
    public class ServerNodes
    {
        public const string CustomApiAddressFile = "custom-regions.json";

        // list of available servers | DO NOT rename the fields, THEY MUST BE JUST LIKE THAT
        public List<ServerNode> all_nodes;

        // first server is always Auto-detect server
        public ServerNode auto => all_nodes is not null && all_nodes.Count > 0 ? all_nodes[0] : null;
        // other servers are in real Node
        public List<ServerNode> nodes => all_nodes is not null && all_nodes.Count > 0 ? new List<ServerNode>(all_nodes.GetRange(1, all_nodes.Count - 1)) : null;

        //string-name of the Auto-detect server
        public readonly string autoDetect = "Auto-detect";

        // get list of all server's names
        public List<string> GetServerNames()
        {
            var names = new List<string>();

            if (auto != null)
                names.Add(autoDetect);

            if (nodes is not null)
            {
                foreach (var node in nodes)
                {
                    names.Add(node.name);
                }
            }

            return names;
        }
        // get URL of Auto-detect-server
        public string GetAutoUrl()
        {
            if (auto is null) return null;

            // Checks urls but returns apiUrl.host, so null urls gives null instead of a lookup.
            return auto.urls is not null ? auto.apiUrl?.host : null;
        }
        // get server info w/ full info by id
        public ServerNode GetServerInfoById(string id)
        {
            // Empty or null id means the automatic server; this branch reads auto.urls without a
            // null check, so it expects at least one entry in all_nodes.
            if (string.IsNullOrEmpty(id))
                return new ServerNode {name = autoDetect, services = auto.urls};

            if (nodes is null) return null;
            foreach (var node in nodes)
            {
                if (node.id == id)
                    return new ServerNode {id=node.id, name=node.name, services=node.urls};
            }

            return null;
        }
        // get server info w/ full info by name
        public ServerNode GetServerInfoByName(string name)
        {
            // Matches the display name from GetServerNames, so the automatic entry is found by
            // that label rather than its own stored name.
            if (name == autoDetect)
                return new ServerNode {name = autoDetect, services = auto.urls};

            if (nodes is null) return null;
            foreach (var node in nodes)
            {
                if (node.name == name)
                    return new ServerNode {id=node.id, name=node.name, services=node.urls};
            }

            return null;
        }

        /// <summary>
        /// Deserialized order matters: index 0 becomes the automatic server.
        /// </summary>
        public static ServerNodes FromJson(string json) => new ServerNodes() {all_nodes = System.Text.Json.JsonSerializer.Deserialize(json, JListServerNodeContext.Default.ListServerNode)};
    }
}
