using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Threading;
using ralveto;
using vim;
using amazon.lib;
using static amazon.lib.Web;
using DorviLin;

/// <summary>
/// Forwards a full web request to the helper service; properties without a backing message field
/// are translated into the message just before sending.
/// </summary>
internal class WebRequestWrapUploader : IWebRequestWrap
{
    AppViewerMaster master;
    MsgWebRequest req = new MsgWebRequest();

    public string Url { get => req.Url; set => req.Url = value; }
    public string ContentString { get => req.ContentString; set => req.ContentString = value; }
    public string ContentType { get => req.ContentType; set => req.ContentType = value; }
    public List<MultipartFormDataItem> ContentData { get; set; }
    public string ContentFilePath { get => req.ContentFilePath; set => req.ContentFilePath = value; }
    public int Timeout { get => req.Timeout; set => req.Timeout = value; }
    public string UserAgent { get => req.UserAgent; set => req.UserAgent = value; }
    public NameValueCollection Metadata { get; set; }
    public ProgressAsyncInterface Progress { get; set; }
    public WebRequestWrapOptionsEnum Options { get => (WebRequestWrapOptionsEnum)req.Options; set => req.Options = (ushort)value; }
    public HttpStatusCode ResponseStatusCode { get => (HttpStatusCode)req.ResponseStatusCode; private set => req.ResponseStatusCode = (int)value; }
    public string ResponseType { get => req.ResponseType; private set => req.ResponseType = value; }
    public Stream ResponseStream { get; set; }
    public string ResponseFilePath { get => req.ResponseFilePath; set => req.ResponseFilePath = value; }
    public string Response { get => req.Response; set => req.Response = value; }
    public NameValueCollection ResponseMetadata { get; set; }
    public WebRequestWrapErrorEnum Error { get => (WebRequestWrapErrorEnum)req.Error; private set => req.Error = (int)value; }
    public string ErrorMessage { get => req.ErrorMessage; private set => req.ErrorMessage = value; }
    public string ErrorInfo { get => req.ErrorInfo; private set => req.ErrorInfo = value; }
    public string CertificateFilePath { get => req.CertificateFilePath; set => req.CertificateFilePath = value; }
    public int RequestIndex { get; set; }
    public WebExceptionStatus webExceptionStatus { get => (WebExceptionStatus)req.webExceptionStatus; private set => req.webExceptionStatus = (int)value; }

    public WebRequestWrapUploader(AppViewerMaster master)
    {
        this.master = master;
    }

    public IWebRequestWrap RequestSync()
    {
        // Blocks until the answer arrives; early failures answer through MainThreadActions, so
        // calling this from the main thread would wait on itself.
        var autoEvent = new AutoResetEvent(false);
        RequestAsync(_this =>
        {
            autoEvent.Set();
        });
        autoEvent.WaitOne();
        return this;
    }

    public void RequestAsync(Action<IWebRequestWrap> answer)
    {
        Action doAnswer = () => { answer?.Invoke(this); };

        // Early failures are answered through MainThreadActions instead of inline, while RPC
        // results are answered directly on whatever thread delivers them.
        Action doAsyncAnswer = () => 
        {
            if (answer != null)
            {
                MainThreadActions.Add(() =>
                {
                    answer(this);
                });
            }
        };

        master.RequestUploaderStart(uploader =>
        {
            try
            {
                if (uploader == null)
                {
                    Error = WebRequestWrapErrorEnum.ServerError;
                    ErrorInfo = ErrorMessage = "Service Down";
                    doAsyncAnswer();
                    return;
                }

                // A cancel requested before sending is answered without contacting the service.
                if (Progress != null && Progress.isCancelRequest())
                {
                    Error = WebRequestWrapErrorEnum.UserCancel;
                    ErrorMessage = "User Cancel";
                    doAsyncAnswer();
                    return;
                }

                // Each form item's stream is read into a byte array so it can be serialized; a
                // single Read is used, so a stream that returns fewer bytes than its Length leaves
                // the rest zero.
                if (ContentData != null && ContentData.Count > 0)
                {
                    req.ContentData = new List<MsgMultipartFormDataItem>();
                    foreach (var data in ContentData)
                    {
                        var msg = new MsgMultipartFormDataItem { name = data.name, filename = data.filename, content_type = data.content_type, content_file_path = data.content_file_path };
                        if (data.content != null)
                        {
                            msg.content = new byte[data.content.Length];
                            var _ = data.content.Read(msg.content, 0, msg.content.Length);
                        }
                        req.ContentData.Add(msg);
                    }
                }

                // Only a flag is sent; the caller's stream stays local and is filled from the
                // reply bytes.
                if (ResponseStream != null)
                {
                    req.asResponseStream = true;
                }

                // NameValueCollection is flattened by index, so a key with several values goes out
                // as one comma-joined value per key.
                if (Metadata != null)
                {
                    var count = Metadata.Count;
                    req.Metadata = new List<MsgNameValue>();
                    for (int i = 0; i < count; i++)
                    {
                        req.Metadata.Add(new MsgNameValue { name = Metadata.GetKey(i), value = Metadata.Get(i) });
                    }
                }

                uploader.rpc.task(uploader, "rpcTaskUploaderWebRequest", MsgWebRequest.SerializeToBytes(req), (rpcRes, data) =>
                {
                    if (rpcRes == RPC.Result.Ok && data != null)
                    {
                        try
                        {
                            var res = MsgWebRequest.Deserialize(data);
                            req.ResponseStatusCode = res.ResponseStatusCode;
                            req.ResponseType = res.ResponseType;
                            req.Response = res.Response;

                            // Response bytes are appended at the stream's current position; the
                            // stream is not rewound.
                            if (res.ResponseStream != null && ResponseStream != null)
                            {
                                ResponseStream.Write(res.ResponseStream, 0, res.ResponseStream.Length);
                            }

                            // Response metadata is added only when the caller supplied a
                            // collection to receive it.
                            if (res.ResponseMetadata != null && ResponseMetadata != null)
                            {
                                foreach (var val in res.ResponseMetadata)
                                {
                                    ResponseMetadata.Add(val.name, val.value);
                                }
                            }

                            req.Error = res.Error;
                            req.ErrorMessage = res.ErrorMessage;
                            req.ErrorInfo = res.ErrorInfo;
                            req.webExceptionStatus = res.webExceptionStatus;
                        }
                        catch (Exception e)
                        {
                            Log.Write(e.ToString());

                            // A reply that fails to deserialize or copy is reported as a client
                            // error, yet the answer is still delivered.
                            Error = WebRequestWrapErrorEnum.ClientError;
                            ErrorMessage = e.Message;
                            ErrorInfo = e.ToString();
                        }
                        doAnswer();
                    }
                    else
                    {
                        Error = WebRequestWrapErrorEnum.ServerError;
                        ErrorMessage = "Service Down";
                        ErrorInfo = string.Format("Service Down: {0}", rpcRes);
                        doAnswer();
                    }
                }, Progress);
            }
            catch(Exception e)
            {
                Log.Write(e.ToString());

                Error = WebRequestWrapErrorEnum.ClientError;
                ErrorMessage = e.Message;
                ErrorInfo = e.ToString();
                doAsyncAnswer();
            }
        });
    }
}
