/*
 * Reads the working database's geolocation object once at construction and offers named placements
 * for the model. GetAvailablePositionings lists a "GeoLocation" transform first when that object
 * was found, then always an identity "Origin" transform.
 */
namespace Evvirel
{
    using System;
    using System.Collections.Generic;
    using Autodesk.AutoCAD.DatabaseServices;
    using vim;

    internal class PosMarker
    {
        private GeoLocationData gps_marker;

        public PosMarker()
        {
            gps_marker = null;

            var database = HostApplicationServices.WorkingDatabase;
            // Any exception while reading the geolocation leaves gps_marker null, so only the
            // Origin positioning is offered.
            try {
                var geoMarkerId = database.GeoDataObject; // Get the GeoMarker of the host applicat
                using (var tr = database.TransactionManager.StartTransaction())
                {
                    var blockTable = tr.GetObject(database.BlockTableId, OpenMode.ForRead) as BlockTable;
                    var blockTableRecord = tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                    gps_marker = tr.GetObject(geoMarkerId, OpenMode.ForRead) as GeoLocationData;
                }
            }
            catch(Exception ex)
            {
                // no Geo Marker on document
            }
        }

        public IEnumerable<Positioning> GetAvailablePositionings()
        {
            var r = new List<Positioning>();

            var identityTransform = Transform_d.CreateIdentity();

            if (gps_marker != null)
            {
                var gpsTransform = GetSiteLocation(gps_marker);
                var gpsPos =
                    new Positioning {
                        Name = "GeoLocation",
                        Transform = gpsTransform
                    };
                r.Add(gpsPos);
            }

            var originPos =
                new Positioning {
                    Name = "Origin",
                    Transform = Transform_d.CreateIdentity()
                };
            r.Add(originPos);

            return r;
        }

        private Transform_d GetSiteLocation(GeoLocationData gps_marker)
        {
            var transform_site = Transform_d.CreateIdentity();
            // The axes are built from the north direction vector. For north (0,1) this gives
            // BasisX (1,0,0) and BasisY (0,1,0), an unrotated frame.
            transform_site.BasisX = new Vector3d(gps_marker.NorthDirectionVector.Y, gps_marker.NorthDirectionVector.X, 0);
            transform_site.BasisY = new Vector3d(-gps_marker.NorthDirectionVector.X, gps_marker.NorthDirectionVector.Y, 0);
            // The reference point is multiplied by feet per metre, so a reference point of 1 gives
            // an origin of about 3.28.
            transform_site.Orig = new Vector3d(gps_marker.ReferencePoint.X, gps_marker.ReferencePoint.Y, gps_marker.ReferencePoint.Z) * 3.280839895013123;

            return transform_site;
        }
    }
}
