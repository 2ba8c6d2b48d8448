using System;
using ralveto;
using amazon.lib;
using static amazon.lib.Web;
using DorviLin;
using static DorviLin.RPC;
using amazon.lib.WebSocketWrap;
using Web = amazon.lib.Web;

/// <summary>
/// Web socket whose connection lives in the helper service; data and control messages travel over a
/// task pipe bound to one RPC task.
/// </summary>
internal class WebSocketWrapUploader : IWebSocketWrap
{
    AppViewerMaster master;
    TaskPipeClient taskPipeClient;
    MsgWebSocket msgConnect = new MsgWebSocket();
    ProgressAsyncInterface progress;

    public WebSocketWrapState ReadyState { get; private set; }
    public WebSocketWrapLogLevel LogLevel { get => (WebSocketWrapLogLevel)msgConnect.log_level; set => msgConnect.log_level = (int)value; }

    void log(WebSocketWrapLogLevel logLevel, string message)
    {
        if (LogOutput == null)
        {
            return;
        }
        // Messages below the configured level are dropped; the same level is sent to the service
        // in the connect message.
        if (logLevel < LogLevel)
        {
            return;
        }
        LogOutput("WebSocketWrapUploader: " + message);
    }

    public event Action OnOpen;
    public event Action<byte[]> OnMessage;
    public event Action OnClose;
    public event Action<string> LogOutput;
    public TimeSpan WaitTime
    {
        get
        {
            // WaitTime is stored as raw ticks, so 1 second is sent as 10,000,000.
            return new TimeSpan((long)msgConnect.wait_time);
        }
        set
        {
            msgConnect.wait_time = (ulong)value.Ticks;
        }
    }

    public WebSocketWrapUploader(AppViewerMaster master, string url)
    {
        this.master = master;
        msgConnect.url = url;

        var proxySetting = Web.ProxySettings;
        if (proxySetting.IsValid && proxySetting.IsOn)
        {
            try
            {
                var proxyUrl = proxySetting.host + ":" + proxySetting.port;
                // The scheme is added based on the target url, not the proxy host, so an http
                // target leaves the proxy address without a scheme.
                if (!url.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase))
                {
                    proxyUrl = "http://" + proxyUrl;
                }
                msgConnect.proxy_url = proxyUrl;
                msgConnect.proxy_login = proxySetting.UserName;
                msgConnect.proxy_pwd = proxySetting.Password;
            }
            catch (Exception e)
            {
                Log.Write("WebSocketWrapUploader: {0}", e);
            }
        }
    }

    public void ConnectAsync()
    {
        // Each connect makes a new pipe; callbacks compare against it so a late answer from an
        // older connect cannot close a newer one.
        var task = new TaskPipeClient();
        task.OnGet = _data => OnGet(_data);
        task.OnGetControl = _data => { if (task == taskPipeClient) OnGetControl(_data); };
        taskPipeClient = task;
        if (ReadyState == WebSocketWrapState.Closed) ReadyState = WebSocketWrapState.Connecting;
        progress = new ProgressAsyncBase(null);
        msgConnect.code = MsgWebSocket.Code.Open;
        log(WebSocketWrapLogLevel.Debug, "ConnectAsync 0");
        master.RequestUploaderStart(uploader =>
        {
            if (uploader == null)
            {
                log(WebSocketWrapLogLevel.Error, "ConnectAsync: uploader == null");
                if (task != taskPipeClient) return;
                log(WebSocketWrapLogLevel.Debug, "ConnectAsync end 2");
                // OnClose fires at most once per transition into Closed, whichever of the failure
                // paths or control messages gets there first.
                if (ReadyState != WebSocketWrapState.Closed)
                {
                    ReadyState = WebSocketWrapState.Closed;
                    if (OnClose != null)
                    {
                        log(WebSocketWrapLogLevel.Debug, "ConnectAsync OnClose1");
                        OnClose();
                    }
                }
                return;
            }
            log(WebSocketWrapLogLevel.Debug, "ConnectAsync 1");
            // The RPC task stays running for the life of the socket; its completion callback is
            // the close signal.
            uploader.rpc.task(uploader, "rpcTaskUploaderWebSocket", MsgWebSocket.SerializeToBytes(msgConnect), (rpcRes, data) =>
            {
                log(WebSocketWrapLogLevel.Debug, "ConnectAsync end 0");
                if (task != taskPipeClient) return;
                log(WebSocketWrapLogLevel.Debug, "ConnectAsync end 1");
                if (ReadyState != WebSocketWrapState.Closed)
                {
                    ReadyState = WebSocketWrapState.Closed;
                    if (OnClose != null)
                    {
                        log(WebSocketWrapLogLevel.Debug, "ConnectAsync OnClose0");
                        OnClose();
                    }
                }
            }, progress, task);
        });
    }

    /// <summary>
    /// Handles control messages from the service: Open and Close drive ReadyState, Log is passed
    /// through unfiltered.
    /// </summary>
    public void OnGetControl(byte[] data)
    {
        var msgControl = MsgWebSocket.Deserialize(data);
        switch (msgControl.code)
        {
            case MsgWebSocket.Code.Open:
                ReadyState = WebSocketWrapState.Open;
                if (OnOpen != null)
                {
                    log(WebSocketWrapLogLevel.Debug, "OnGetControl OnOpen");
                    OnOpen();
                }
                break;
            case MsgWebSocket.Code.Close:
                ReadyState = WebSocketWrapState.Closed;
                if (OnClose != null)
                {
                    log(WebSocketWrapLogLevel.Debug, "OnGetControl OnClose");
                    OnClose();
                }
                break;
            case MsgWebSocket.Code.Log:
                if (LogOutput != null) LogOutput(msgControl.log_msg);
                break;
        }
    }

    void OnGet(byte[] data)
    {
        if (OnMessage != null)
        {
            log(WebSocketWrapLogLevel.Debug, $"OnGet OnMessage {data?.Length ?? 0}");
            OnMessage(data);
        }
    }

    public void Send(byte[] data)
    {
        if (taskPipeClient == null) return;
        // Sends before Open, or after Close began, are silently dropped.
        if (ReadyState != WebSocketWrapState.Open) return;
        log(WebSocketWrapLogLevel.Debug, $"Send {data?.Length ?? 0}");
        taskPipeClient.Put(data);
    }

    public void Close()
    {
        if (taskPipeClient == null) return;
        if (ReadyState != WebSocketWrapState.Open) return;
        log(WebSocketWrapLogLevel.Debug, "Close");
        var msgControl = new MsgWebSocket { code = MsgWebSocket.Code.Close };
        // State goes to Closing here; Closed is only set when the service confirms or the task
        // ends.
        ReadyState = WebSocketWrapState.Closing;
        taskPipeClient.PutControl(MsgWebSocket.SerializeToBytes(msgControl));
    }

    public object InternalImpl
    {
        get
        {
            return null;
        }
    }
}
