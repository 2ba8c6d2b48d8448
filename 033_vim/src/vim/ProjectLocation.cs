/*
 * Converts points, directions and planes between a world frame and a project-local frame. The
 * local frame is defined by an east/west offset, a north/south offset, an elevation and a rotation
 * angle about the vertical axis. The constructor precomputes the sine and cosine of the angle and
 * of its negative. Going to world rotates by +angle and then adds the offsets; going to local
 * subtracts the offsets and then rotates by -angle, so each direction undoes the other. Each
 * conversion first maps into the frame given by ToBCF and maps back with FromBCF at the end, and
 * plane conversion is built on the point and vector conversions.
 */
using System;

namespace vim
{
    public class ProjectLocation
    {
        double eastWest;
        double northSouth;
        double angle;
        double elevation;
        /// <summary>
        /// sinAngle and cosAngle rotate by +angle for local-to-world; _sinAngle and _cosAngle
        /// rotate by -angle for world-to-local.
        /// </summary>
        double sinAngle;
        double cosAngle;
        double _sinAngle;
        double _cosAngle;

        void setV3(ref Vector3 v3, float _x, float _y, float _z)
        {
            v3.x = _x;
            v3.y = _y;
            v3.z = _z;
        }

        void setV3(ref Vector3d v3, double _x, double _y, double _z)
        {
            v3.x = _x;
            v3.y = _y;
            v3.z = _z;
        }

        public Vector3 PointConvert(
            Vector3 p,
            bool fromWorld)
        {
            // These locals shadow the fields of the same name, which is why the fields are read
            // through this.
            double _sinAngle, _cosAngle;

            if(fromWorld)
            { _sinAngle = this._sinAngle; _cosAngle = this._cosAngle; }
            else
            { _sinAngle = sinAngle; _cosAngle = cosAngle; }

            p = p.ToBCF();

            // Translation and rotation run in opposite orders in the two directions so that one
            // undoes the other: to world, rotate then shift; to local, shift back then rotate
            // back.
            if(fromWorld) 
            {
                // The offsets are cast to float here, so in this overload large offsets lose
                // precision; the Vector3d overload below keeps them as doubles.
                setV3(ref p, p.x - (float)eastWest, p.y - (float)northSouth, p.z - (float)elevation);
            }

            // Standard rotation about z: with an angle of pi/2, (1, 0) becomes (0, 1), and
            // rotating back by -pi/2 returns (1, 0).
            setV3(ref p, (float)(p.x * _cosAngle - p.y * _sinAngle), (float)(p.x * _sinAngle + p.y * _cosAngle), (float)(p.z));

            if(!fromWorld) 
            {
                setV3(ref p, p.x + (float)eastWest, p.y + (float)northSouth, p.z + (float)elevation);
            }

            p = p.FromBCF();

            return p;
        }

        public Vector3d PointConvert(
            Vector3d p,
            bool fromWorld)
        {
            double _sinAngle, _cosAngle;

            if(fromWorld)
            { _sinAngle = this._sinAngle; _cosAngle = this._cosAngle; }
            else
            { _sinAngle = sinAngle; _cosAngle = cosAngle; }

            p = p.ToBCF();

            if(fromWorld) 
            {
                setV3(ref p, p.x - eastWest, p.y - northSouth, p.z - elevation);
            }

            setV3(ref p, p.x * _cosAngle - p.y * _sinAngle, p.x * _sinAngle + p.y * _cosAngle, p.z);

            if(!fromWorld) 
            {
                setV3(ref p, p.x + eastWest, p.y + northSouth, p.z + elevation);
            }

            p = p.FromBCF();

            return p;
        }

        /// <summary>
        /// Directions are only rotated, never shifted, because an offset does not change a
        /// direction.
        /// </summary>
        public Vector3 VectorConvert(
            Vector3 v,
            bool fromWorld)
        {
            double _sinAngle, _cosAngle;

            if(fromWorld) 
            { _sinAngle = this._sinAngle; _cosAngle = this._cosAngle; }
            else 
            { _sinAngle = sinAngle; _cosAngle = cosAngle; }

            v = v.ToBCF();
            setV3(ref v, (float)(v.x * _cosAngle - v.y * _sinAngle), (float)(v.x * _sinAngle + v.y * _cosAngle), (float)(v.z));
            return v.FromBCF();
        }

        public Vector3d VectorConvert(
            Vector3d v,
            bool fromWorld)
        {
            double _sinAngle, _cosAngle;

            if(fromWorld) 
            { _sinAngle = this._sinAngle; _cosAngle = this._cosAngle; }
            else 
            { _sinAngle = sinAngle; _cosAngle = cosAngle; }

            v = v.ToBCF();
            setV3(ref v, v.x * _cosAngle - v.y * _sinAngle, v.x * _sinAngle + v.y * _cosAngle, v.z);
            return v.FromBCF();
        }

        public SPlane5 PlaneConvert(
            SPlane5 p,
            bool fromWorld)
        {
            // With a unit normal n and the plane n·x + dist = 0, the point -n*dist is the plane's
            // point nearest the origin; for normal (0, 0, 1) and dist -5 that point is (0, 0, 5).
            Vector3 n = p.normal.Normalise();
            Vector3d t = new Vector3d { x = -n.x * p.dist, y = -n.y * p.dist, z = -n.z * p.dist };
            n = VectorConvert(n, fromWorld);
            // Re-normalised so that the new dist is measured against a unit normal.
            n = n.Normalise();
            t = PointConvert(t, fromWorld);
            // Rebuilds dist from the moved point: a plane through (0, 0, 3) with normal (0, 0, 1)
            // gets dist -3.
            double d = -(n.x * t.x + n.y * t.y + n.z * t.z);
            return new SPlane5 { normal = n, dist = d };
        }

        public Plane PlaneConvert(
            Plane p,
            bool fromWorld)
        {
            Vector3 n = p.normal.Normalise();
            Vector3 t = new Vector3 { x = -n.x * p.dist, y = -n.y * p.dist, z = -n.z * p.dist };
            n = VectorConvert(n, fromWorld);
            n = n.Normalise();
            t = PointConvert(t, fromWorld);
            float d = -(n.x * t.x + n.y * t.y + n.z * t.z);
            return new Plane { normal = n, dist = d };
        }

        public Plane3d PlaneConvert(
            Plane3d p,
            bool fromWorld)
        {
            Vector3d n = p.normal.Normalise();
            Vector3d t = new Vector3d { x = -n.x * p.dist, y = -n.y * p.dist, z = -n.z * p.dist };
            n = VectorConvert(n, fromWorld);
            n = n.Normalise();
            t = PointConvert(t, fromWorld);
            double d = -(n.x * t.x + n.y * t.y + n.z * t.z);
            return new Plane3d { normal = n, dist = d };
        }

        public Vector3 PointToLocal(Vector3 p)
        {
            return PointConvert(p, true);
        }

        public Vector3d PointToLocal(Vector3d p)
        {
            return PointConvert(p, true);
        }

        public Vector3 PointToWorld(Vector3 p)
        {
            return PointConvert(p, false);
        }

        public Vector3d PointToWorld(Vector3d p)
        {
            return PointConvert(p, false);
        }

        public Vector3 VectorToLocal(Vector3 v)
        {
            return VectorConvert(v, true);
        }

        public Vector3d VectorToLocal(Vector3d v)
        {
            return VectorConvert(v, true);
        }

        public Vector3 VectorToWorld(Vector3 v)
        {
            return VectorConvert(v, false);
        }

        public Vector3d VectorToWorld(Vector3d v)
        {
            return VectorConvert(v, false);
        }

        /// <summary>
        /// Angle is passed straight to Math.Sin and Math.Cos, so it is in radians.
        /// </summary>
        public ProjectLocation(
            double EastWest,
            double NorthSouth,
            double Angle,
            double Elevation)
        {
            eastWest = EastWest;
            northSouth = NorthSouth;
            angle = Angle;
            elevation = Elevation;
            sinAngle = Math.Sin(Angle);
            cosAngle = Math.Cos(Angle);
            _sinAngle = Math.Sin(-Angle);
            _cosAngle = Math.Cos(-Angle);
        }

        public ProjectLocation(SProjectLocation pl)
            : this(
                  pl.EastWest,
                  pl.NorthSouth,
                  pl.Angle,
                  pl.Elevation)
        { }
    }
}
