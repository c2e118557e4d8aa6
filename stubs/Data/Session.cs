// Stand-in for the data-access library's session, coordinate systems and styles: the real library
// cannot be had, so these give the add-in one session per process, points and symbol styles as the
// stand-in's table files store them, and transforms only where no conversion is needed.
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using MapInfo.Data;
using MapInfo.Geometry;

namespace MapInfo.Engine
{
    /// <summary>
    /// The one session of the process, made on first use; the static Dispose closes its tables and
    /// the next Current is a new session.
    /// </summary>
    public class Session
    {
        private static readonly object Sync = new object();
        private static Session _current;

        private Session()
        {
        }

        public static Session Current
        {
            get
            {
                lock (Sync)
                {
                    return _current ?? (_current = new Session());
                }
            }
        }

        public Catalog Catalog { get; } = new Catalog();

        public CoordSysFactory CoordSysFactory { get; } = new CoordSysFactory();

        public static void Dispose()
        {
            Session session;
            lock (Sync)
            {
                session = _current;
                _current = null;
            }
            session?.Catalog.CloseAll();
        }
    }
}

namespace MapInfo.Geometry
{
    /// <summary>
    /// A coordinate system known by its text (an EPSG code or a MapBasic CoordSys clause); the
    /// stand-in only needs to know whether it is longitude/latitude WGS 84.
    /// </summary>
    public class CoordSys
    {
        private readonly string _definition;

        internal CoordSys(string definition, bool isLonLatWgs84)
        {
            _definition = definition;
            IsLonLatWgs84 = isLonLatWgs84;
        }

        internal bool IsLonLatWgs84 { get; }

        public override string ToString()
        {
            return _definition;
        }
    }

    public class CoordSysFactory
    {
        private static readonly Regex LonLatWgs84Clause = new Regex(@"^\s*CoordSys\s+Earth\s+Projection\s+1\s*,\s*104\s*$", RegexOptions.IgnoreCase);

        public CoordSys CreateCoordSys(string code)
        {
            return new CoordSys(code, string.Equals(code?.Trim(), "EPSG:4326", StringComparison.OrdinalIgnoreCase));
        }

        public CoordSys CreateFromMapBasicString(string clause)
        {
            return new CoordSys(clause, IsLonLatWgs84(clause));
        }

        /// <summary>
        /// True for the MapBasic clause of longitude/latitude WGS 84 ("CoordSys Earth Projection 1,
        /// 104"); the host uses it to name the coordinate system.
        /// </summary>
        internal static bool IsLonLatWgs84(string clause)
        {
            return clause != null && LonLatWgs84Clause.IsMatch(clause);
        }
    }

    /// <summary>
    /// Projections are not rebuilt: between two longitude/latitude WGS 84 systems a point stays as it
    /// is, and any other pair is refused plainly rather than converted wrongly.
    /// </summary>
    public class CoordinateTransform
    {
        private readonly CoordSys _coordSys1;
        private readonly CoordSys _coordSys2;

        public CoordinateTransform(CoordSys coordSys1, CoordSys coordSys2)
        {
            _coordSys1 = coordSys1;
            _coordSys2 = coordSys2;
        }

        public DPoint CoordSys2ToCoordSys1(DPoint point)
        {
            if (_coordSys1.IsLonLatWgs84 && _coordSys2.IsLonLatWgs84)
                return point;
            throw new NotSupportedException("The stand-in does not convert coordinates from '" + _coordSys2 + "' to '" + _coordSys1 + "'; it only passes longitude/latitude WGS 84 through.");
        }
    }

    public struct DPoint
    {
        public double x;
        public double y;

        public DPoint(double x, double y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public abstract class FeatureGeometry
    {
    }

    /// <summary>
    /// A point, stored in a table file as "POINT x y"; the file keeps no coordinate system per point,
    /// so the point keeps none either.
    /// </summary>
    public class Point : FeatureGeometry
    {
        private readonly DPoint _point;

        public Point(CoordSys coordSys, DPoint point)
        {
            _point = point;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "POINT {0:R} {1:R}", _point.x, _point.y);
        }
    }
}

namespace MapInfo.Styles
{
    /// <summary>
    /// Symbols are not drawn by the stand-in, so a style is its MapBasic clause, stored as such.
    /// </summary>
    public class Style
    {
        private readonly string _clause;

        internal Style(string clause)
        {
            _clause = clause;
        }

        public override string ToString()
        {
            return _clause;
        }
    }

    public class StyleFactory
    {
        public Style FromMBString(string clause)
        {
            return new Style(clause);
        }
    }
}
