/*
 * Hands out shared HttpClientHandler instances: one default handler created lazily, and one per
 * client certificate path, kept for the process lifetime and set to manual client certificates
 * over TLS 1.2.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace ralveto
{
    public class Web
    {
        static HttpClientHandler sharedHttpClientHandler;

        static readonly Dictionary<string, HttpClientHandler> sharedHttpClientHandlers = new Dictionary<string, HttpClientHandler>();

        public static HttpClientHandler SharedHttpClientHandler
        {
            get => LazyInitializer.EnsureInitialized(ref sharedHttpClientHandler, () => new HttpClientHandler());
            set
            {
                // The previous handler is disposed after the swap, so no client should keep using
                // it.
                var prev = sharedHttpClientHandler;
                sharedHttpClientHandler = value;
                prev?.Dispose();
            }
        }

        public static HttpClientHandler GetSharedHttpClientHandler(string certPath)
        {
            if (certPath == null)
            {
                return SharedHttpClientHandler;
            }

            // Lookup and creation happen under one lock, so concurrent calls with the same path
            // get the same handler; a certificate file that fails to load throws before anything
            // is cached.
            lock (sharedHttpClientHandlers)
            {
                if (sharedHttpClientHandlers.TryGetValue(certPath, out var handler))
                {
                    return handler;
                }

                handler = new HttpClientHandler();
                handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                handler.SslProtocols = SslProtocols.Tls12;
                handler.ClientCertificates.Add(new X509Certificate2(certPath));
                sharedHttpClientHandlers.Add(certPath, handler);

                return handler;
            }
        }
    }
}
