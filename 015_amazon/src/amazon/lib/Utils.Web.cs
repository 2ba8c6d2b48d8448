// Written for the build: the ralveto.Utils members the web client reads (Web.ProxyConnectionRequestStrings/Web.StatEntryAndCheckConnect/Web.CheckConnect/
// WebRequestWrapFactory): the product name and platform sent with usage events, the User-Agent of
// every request, and the code page a text response is turned back into bytes with.
using System;
using System.Reflection;
using System.Text;

namespace ralveto
{
    public static partial class Utils
    {
        /// <summary>A duration in milliseconds for the logs (upload/clash timings): "850ms", "12.3s", "4m 05s".</summary>
        public static string MillisecToString(long ms)
        {
            if (ms < 1000)
                return ms + "ms";
            if (ms < 60000)
                return (ms / 1000.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "s";
            return (ms / 60000) + "m " + (ms / 1000 % 60).ToString("00") + "s";
        }

        /// <summary>The running program's product name (its AssemblyProduct, else its assembly name).</summary>
        public static string ProductName
        {
            get
            {
                var asm = Assembly.GetEntryAssembly() ?? typeof(Utils).Assembly;
                var product = asm.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
                return string.IsNullOrEmpty(product) ? asm.GetName().Name : product;
            }
        }

        /// <summary>The OS family, with its version when <paramref name="withVersion"/> is set.</summary>
        public static string GetPlatformString(bool withVersion)
        {
            var os = Environment.OSVersion;
            string family = os.Platform == PlatformID.Win32NT ? "Windows" : os.Platform == PlatformID.MacOSX ? "macOS" : os.Platform.ToString();
            return withVersion ? family + " " + os.Version : family;
        }

        /// <summary>User-Agent of the web client: product/version (platform).</summary>
        public static string UserAgent => $"{ProductName}/{ProductVerWeb} ({GetPlatformString(true)})";

        /// <summary>The system code page text responses are encoded back with.</summary>
        public static Encoding CodePageEncoding => Encoding.Default;
    }
}
