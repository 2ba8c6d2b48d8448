/*
 * Groups four ServerInfo entries under lowercase property names; each is public, settable and null
 * until assigned.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace vim
{
    public class ServersInfo
    {
        public ServerInfo notifier {  get; set; }
        public ServerInfo ntp {  get; set; }
        public ServerInfo storage {  get; set; }
        public ServerInfo forgot_url {  get; set; }
    }
}
