/*
 * Static helpers for the export. They find the install folder through the registry, copy a
 * temporary preview image into a project, report a fixed site location, build named positionings
 * from the project-origin callback on VWBridge5, and shrink an image to JPEG bytes. The helpers
 * share no state. GetEvvirelLocation, UpdatePreview and GetAvailablePositionings catch and log
 * their own exceptions, while GetProjectLocation and ResizeImage let errors reach the caller.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.Win32;
using vimexp;
using amazon.lib;
using System.Windows;
using vim;
using DorviLin;
using System.Drawing;
using System.Drawing.Imaging;

namespace Evvirel
{
    class Utils
    {
        /// <summary>
        /// Reads the Location value under the same subkey in the 64-bit registry view, per user
        /// first and then per machine. HKLM is tried only when the HKCU key or its Location value
        /// is missing. Returns an empty string when neither key exists or on a logged exception,
        /// and null when the value exists but is not a string. GetPdfSize builds its native DLL
        /// folder from this result.
        /// </summary>
        public static string GetEvvirelLocation()
        {
            string installPath = String.Empty;
            try
            {
                RegistryKey HKCU = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                RegistryKey HKLM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                RegistryKey rvtKey = HKCU.OpenSubKey(@"Software\Evvirel SA\Beldelin");
                if (rvtKey == null || rvtKey.GetValue("Location") == null)
                    rvtKey = HKLM.OpenSubKey(@"Software\Evvirel SA\Beldelin");
                if (rvtKey != null)
                {
                    installPath = rvtKey.GetValue("Location") as string;
                }
            }
            catch (Exception ex)
            {
                SLog.Write("On GetEvvirelLocation: {0}", ex.ToString());
            }

            return installPath;
        }

        /// <summary>
        /// Copies the preview image from a fixed EvvirelTextures folder under the temp directory
        /// into the project through WritePreview. A missing file returns without doing anything,
        /// and any read or write error is only logged.
        /// </summary>
        public static void UpdatePreview(vimexp.Project project)
        {
            try
            {
                string previewPath = Path.GetTempPath() + "\\EvvirelTextures\\preview.jpg";
                if (!File.Exists(previewPath))
                    return;

                using (FileStream fs = new FileStream(previewPath, FileMode.Open))
                {
                    project.WritePreview(fs);
                }
            }
            catch (Exception ex)
            {
                Log.Write("During Saving Preview exeption occured: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Returns constant values whatever document is open: latitude 45, longitude 0, angle 0 and
        /// an empty place name.
        /// </summary>
        public static SiteLocation GetProjectLocation()
        {
            return new SiteLocation()
            {
                Latitude = 45.0,
                Longitude = 0.0,
                PlaceName = "",
                Angle = 0.0
            };
        }


        /// <summary>
        /// Always returns an identity Origin. A UserOrigin is placed before it when the
        /// project-origin callback reports a usable offset.
        /// </summary>
        public static IEnumerable<Positioning> GetAvailablePositionings()
        {
            List<Positioning> result = new List<Positioning>();

            double leftDCOORD = 0, topDCOORD = 0, bottomDCOORD = 0, ang = 0;
            double inchToMeter = 304.8;
            try
            {
                // When no callback is registered, all four values stay 0, so only Origin is
                // returned. Left and top are divided by 304.8; for example, 3048 and 6096 become
                // 10 and 20.
                VWBridge5.m_projectOriginCallback?.Invoke(ref leftDCOORD, ref topDCOORD, ref bottomDCOORD, ref ang);
                leftDCOORD /= inchToMeter;
                topDCOORD /= inchToMeter;
                bottomDCOORD /= inchToMeter;
            }
            catch (Exception e)
            {
                Log.WriteError("Exception in BridgeVIM.GetProjectLocation: {0} ", e);
            }
            // adding user origin
            if (leftDCOORD != topDCOORD && leftDCOORD != 0)
            {
                Transform_d transform = Transform_d.CreateIdentity();
                transform.Orig = new Vector3d() { x = -leftDCOORD, y = -topDCOORD, z = 0 };

                Positioning user_origin = new Positioning()
                {
                    Name = "UserOrigin",
                    Transform = transform
                };
                result.Add(user_origin);

                Positioning origin = new Positioning()
                {
                    Name = "Origin",
                    Transform = Transform_d.CreateIdentity()
                };
                result.Add(origin);
            }
            else
            {
                Positioning origin = new Positioning()
                {
                    Name = "Origin",
                    Transform = Transform_d.CreateIdentity()
                };
                result.Add(origin);
            }

            return result;
        }

        /// <summary>
        /// Loads the image at path and stretches it to exactly 300 by 224 pixels without keeping
        /// the aspect ratio. Returns the JPEG-encoded bytes and does not catch errors from loading
        /// the file.
        /// </summary>
        public static byte[] ResizeImage(string path)
        {
            using (Bitmap img = new Bitmap(path))
            {
                if(img != null)
                {
                    Bitmap b1 = new Bitmap(img, new System.Drawing.Size(300, 224));
                    using (MemoryStream ms = new MemoryStream())
                    {
                        b1.Save(ms, ImageFormat.Jpeg);
                        return ms.ToArray();
                    }
                }
            }
            return null;
        }
    }

}
