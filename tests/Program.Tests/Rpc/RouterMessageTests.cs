using DorviLin;
using Xunit;

namespace Program.Tests.Rpc
{
    public class RouterMessageTests
    {
        [Fact]
        public void ConnectMessageRoundTripsThroughTheProtobufStandIn()
        {
            var sent = new Router.Msg
            {
                type = Router.Msg.Type.MsgConnect,
                buf = MsgConnect.SerializeToBytes(new MsgConnect
                {
                    router_id = 7,
                    connect = true,
                    master = true,
                    environment = "automation",
                    config = new AppConfig("Viewer") { type = AppType.Viewer, major_version = 1, custom_id = "doc-42" },
                }),
            };

            var back = MsgConnect.Deserialize(sent.buf);
            Assert.Equal(Router.Msg.TYPE_CONNECT, sent.type & Router.Msg.TYPE_MASK);
            Assert.Equal(7, back.router_id);
            Assert.True(back.connect && back.master);
            Assert.Equal("automation", back.environment);
            Assert.Equal(AppType.Viewer, back.config.type);
            Assert.Equal("Viewer", back.config.appname);
            Assert.Equal("doc-42", back.config.custom_id);
            Assert.Equal(1, back.config.major_version);
        }

        [Fact]
        public void UnknownAppTypeAndMissingConfigSurviveTheWire()
        {
            var back = MsgConnect.Deserialize(MsgConnect.SerializeToBytes(new MsgConnect { router_id = 3 }));
            Assert.Null(back.config);
            Assert.False(back.connect);

            var cfg = MsgConnect.Deserialize(MsgConnect.SerializeToBytes(new MsgConnect { config = new AppConfig() })).config;
            Assert.Equal(AppType.Unknown, cfg.type);
        }
    }
}
