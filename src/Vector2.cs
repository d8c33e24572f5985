using System;
using System.Collections.Generic;

namespace System.Drawing
{
    public struct Vector2
    {
        public float X;
        public float Y;

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }

        public static Vector2 operator -(Vector2 a, Vector2 b)
        {
            return new Vector2(a.X - b.X, a.Y - b.Y);
        }

        public float LengthSquared()
        {
            return X * X + Y * Y;
        }

        /// <summary>
        /// Length of the closed polygon, the last point joined back to the first.
        /// </summary>
        public static float Perimeter(List<Vector2> points)
        {
            float length = 0;
            for (int i = 0; i < points.Count; i++)
                length += (float)Math.Sqrt((points[i] - points[(i + 1) % points.Count]).LengthSquared());
            return length;
        }
    }

    public static class PointExtensions
    {
        public static Vector2 ToVector2(this Point point)
        {
            return new Vector2(point.X, point.Y);
        }
    }
}
