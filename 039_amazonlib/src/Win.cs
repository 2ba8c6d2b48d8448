/*
 * Installs a storage client factory and AWS SDK logging when the global config flag allows it, and
 * always points the hardware-info hook at the WMI-based collector. The factory picks a local
 * client when a storage path is given, and otherwise chooses a remote client from the service URL.
 * SDK trace output goes through a listener that joins fragments into whole lines before logging
 * them.
 */
namespace amazon.lib
{
    using System;
    using System.Text;
    using System.Diagnostics;
    using System.Management;
    using amazon.lib.WebStorage;
    using amazon.lib.v2;

    public static class Win
    {
        public static void Configure()
        {
            if (ralveto.Utils.GlobalConfig.EnableAWSSDK())
            {
                ClientFactory.External = (config, credentialsProvider, localStoragePath) =>
                {
                    // A null or empty path selects a remote client; any non-empty path gives a
                    // local client whatever the service URL is.
                    if (string.IsNullOrEmpty(localStoragePath))
                    {
                        // A plain substring test: any service URL containing "oss" gets the Aliyun
                        // client, and every other URL gets the S3 client.
                        if(config.ServiceURL.Contains("oss"))
                        {
                            return new AliyunClient(config, credentialsProvider);
                        }

                        return new AWSS3Client(config, credentialsProvider);
                    }

                    return new LocalClient(config, localStoragePath);
                };

                Amazon.AWSConfigs.LoggingConfig.LogResponses = Amazon.ResponseLoggingOption.Always;
                Amazon.AWSConfigs.LoggingConfig.LogTo = Amazon.LoggingOptions.SystemDiagnostics;
                Amazon.AWSConfigs.AddTraceListener("Amazon", new LogTraceListener());
            }

            // Set outside the flag check, so hardware info is wired even when the SDK is disabled.
            ralveto.Utils.GetHardwareInfo = HardwareInfoWin32.GetHardwareInfo;
        }
    }

    /// <summary>
    /// Buffers Write fragments until WriteLine, then logs the joined text as one entry; the buffer
    /// is shared across threads, hence the locks.
    /// </summary>
    class LogTraceListener : TextWriterTraceListener
    {
        StringBuilder buffer = new StringBuilder();

        public override void Write(string message)
        {
            if (message != null)
            {
                lock (buffer)
                {
                    buffer.Append(message);
                }
            }
        }

        public override void WriteLine(string message)
        {
            if (message != null)
            {
                var tmp = string.Empty;

                // Reading and clearing happen under one lock, so fragments from another thread
                // cannot slip in between and be lost.
                lock (buffer)
                {
                    buffer.Append(message);
                    tmp = buffer.ToString();
                    buffer.Clear();
                }

                Log.Write($"{tmp}");
            }
        }
    }
}
