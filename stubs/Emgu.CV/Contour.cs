// Stand-in for Emgu CV's Contour<T>, which no registry here serves: a border that
// Image.FindContours found, with the members that MarkerDetection calls; T is Point.
using System;
using System.Linq;
using System.Drawing;
using System.Collections.Generic;

namespace Emgu.CV
{
    public class Contour<T> : List<T> where T : struct
    {
        internal Contour(IEnumerable<T> points) : base(points)
        {
        }

        // The next contour of the list, or null.
        public Contour<T> HNext { get; internal set; }

        List<Point> Points { get { return (List<Point>)(object)this; } }

        // Length of the closed curve.
        public double Perimeter
        {
            get
            {
                double length = 0;
                for (int i = 0; i < Count; i++)
                    length += Distance(Points[i], Points[(i + 1) % Count], Points[(i + 1) % Count]);
                return length;
            }
        }

        // True when the closed polygon turns the same way at every corner.
        public bool Convex
        {
            get
            {
                bool left = false, right = false;
                for (int i = 0; i < Count; i++)
                {
                    Point a = Points[i], b = Points[(i + 1) % Count], c = Points[(i + 2) % Count];
                    long cross = (long)(b.X - a.X) * (c.Y - b.Y) - (long)(b.Y - a.Y) * (c.X - b.X);
                    left |= cross > 0;
                    right |= cross < 0;
                }
                return !(left && right);
            }
        }

        // Douglas-Peucker on the closed curve, split at two points far apart: each part keeps its
        // farthest point until no point lies farther than epsilon.
        public Contour<T> ApproxPoly(double epsilon)
        {
            var keep = new bool[Count];
            int a = Farthest(0), b = Farthest(a);
            keep[a] = keep[b] = true;
            Simplify(a, b, epsilon, keep);
            Simplify(b, a, epsilon, keep);
            return new Contour<T>(this.Where((point, i) => keep[i]));
        }

        void Simplify(int from, int to, double epsilon, bool[] keep)
        {
            int farthest = -1;
            double maxDistance = epsilon;
            for (int i = (from + 1) % Count; i != to; i = (i + 1) % Count)
            {
                double distance = Distance(Points[i], Points[from], Points[to]);
                if (distance > maxDistance)
                {
                    maxDistance = distance;
                    farthest = i;
                }
            }
            if (farthest < 0)
                return;
            keep[farthest] = true;
            Simplify(from, farthest, epsilon, keep);
            Simplify(farthest, to, epsilon, keep);
        }

        int Farthest(int from)
        {
            int farthest = from;
            for (int i = 0; i < Count; i++)
                if (Distance(Points[i], Points[from], Points[from]) > Distance(Points[farthest], Points[from], Points[from]))
                    farthest = i;
            return farthest;
        }

        // Distance from p to the segment a-b.
        static double Distance(Point p, Point a, Point b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, lengthSquared = dx * dx + dy * dy;
            double t = (lengthSquared == 0) ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared));
            dx = p.X - a.X - t * dx;
            dy = p.Y - a.Y - t * dy;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
