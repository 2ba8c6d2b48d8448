using System;
using System.Threading;
using ralveto;
using amazon.lib;
using static amazon.lib.Web;
using DorviLin;

/// <summary>
/// Forwards a simple web request to the helper service over RPC; every property reads and writes
/// the message that is sent, so values set before a request go out with it.
/// </summary>
internal class WebRequestSimpleWrapUploader : IWebRequestSimpleWrap
{
    AppViewerMaster master;
    MsgWebRequestSimple req = new MsgWebRequestSimple();

    public string Url { get => req.Url; set => req.Url = value; }
    public bool KeepAlive { get => req.KeepAlive; set => req.KeepAlive = value; }
    public int Timeout { get => req.Timeout; set => req.Timeout = value; }
    public string UserAgent { get => req.UserAgent; set => req.UserAgent = value; }
    public string ContentType { get => req.ContentType; set => req.ContentType = value; }
    public byte[] ContentData { get => req.ContentData; set => req.ContentData = value; }
    public byte[] ResponceData { get => req.ResponceData; set => req.ResponceData = value; }
    public string ExceptionMessage { get => req.ExceptionMessage; set => req.ExceptionMessage = value; }
    public string CertificateFilePath { get => req.CertificateFilePath; set => req.CertificateFilePath = value; }

    public WebRequestSimpleWrapUploader(AppViewerMaster master)
    {
        this.master = master;
    }

    public IWebRequestSimpleWrap RequestSync()
    {
        // Blocks the calling thread until the service answers; calling this on the thread that
        // delivers the answer would never return.
        var autoEvent = new AutoResetEvent(false);
        RequestAsync(_this =>
        {
            autoEvent.Set();
        });
        autoEvent.WaitOne();
        return this;
    }

    public void RequestAsync(Action<IWebRequestSimpleWrap> answer)
    {
        Action doAnswer = () => { answer?.Invoke(this); };
        master.RequestUploaderStart(uploader =>
        {
            // A null uploader means the helper service could not be started; the caller still gets
            // its answer, with only ExceptionMessage set.
            if (uploader == null)
            {
                ExceptionMessage = "Service Down";
                doAnswer();
                return;
            }

            uploader.rpc.request(uploader, "rpcRequestUploaderWebRequestSimple", MsgWebRequestSimple.SerializeToBytes(req), (rpcRes, data) =>
            {
                if (rpcRes == RPC.Result.Ok && data != null)
                {
                    // Only the response data and exception message are copied back; other fields
                    // keep what the caller set.
                    var res = MsgWebRequestSimple.Deserialize(data);
                    req.ResponceData = res.ResponceData;
                    req.ExceptionMessage = res.ExceptionMessage;
                    doAnswer();
                }
                else
                {
                    ExceptionMessage = "Service Down";
                    doAnswer();
                }
            });
        });
    }
}
