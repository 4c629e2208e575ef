using System;

namespace HoppySaver
{
    // ---- the small vector, rotation and path types the choreography uses ----
    internal struct V3
    {
        public float X, Y, Z;

        public V3(float x, float y, float z)
        {
            X = x; Y = y; Z = z;
        }

        public static V3 operator +(V3 a, V3 b) { return new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static V3 operator -(V3 a, V3 b) { return new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static V3 operator *(V3 a, float s) { return new V3(a.X * s, a.Y * s, a.Z * s); }

        public float Len { get { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); } }
        public V3 Norm { get { return this * (1 / Len); } }

        public static V3 Cross(V3 a, V3 b)
        {
            return new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }
        public static V3 Lerp(V3 a, V3 b, float t) { return a + (b - a) * t; }
    }

    // unit quaternion; X, Y, Z the vector part
    internal struct Q
    {
        public float X, Y, Z, W;

        public Q(float x, float y, float z, float w)
        {
            X = x; Y = y; Z = z; W = w;
        }

        public static readonly Q Id = new Q(0, 0, 0, 1);

        public static Q Axis(V3 axis, float angle)
        {
            V3 v = axis.Norm * (float)Math.Sin(angle / 2);
            return new Q(v.X, v.Y, v.Z, (float)Math.Cos(angle / 2));
        }

        // Hamilton product: rotating by a * b is rotating by b, then by a
        public static Q operator *(Q a, Q b)
        {
            return new Q(a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
                         a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
                         a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
                         a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
        }

        // along the shorter arc
        public static Q Slerp(Q a, Q b, float t)
        {
            float d = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
            float sb = 1;
            if (d < 0)
            {
                d = -d;
                sb = -1;
            }
            float wa = 1 - t, wb = t;
            if (d < 0.9995f)
            {
                double th = Math.Acos(d), s = Math.Sin(th);
                wa = (float)(Math.Sin((1 - t) * th) / s);
                wb = (float)(Math.Sin(t * th) / s);
            }
            wb *= sb;
            return new Q(wa * a.X + wb * b.X, wa * a.Y + wb * b.Y, wa * a.Z + wb * b.Z, wa * a.W + wb * b.W);
        }
    }

    // one object's place, turn, size and shading inputs for a frame
    internal struct Pose
    {
        public V3 P;
        public Q R;
        public float S, Glow, Calm, A, Tint;
    }

    // a closed outline walked by arc length
    internal class Curve
    {
        readonly float[] xy;
        readonly float[] len;   // len[i]: arc length from point 0 to point i, len[n] the whole way round
        readonly float scale, yShift;

        public Curve(float[] xy, float scale, float yShift)
        {
            this.xy = xy;
            this.scale = scale;
            this.yShift = yShift;
            int n = xy.Length / 2;
            len = new float[n + 1];
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                float dx = xy[2 * j] - xy[2 * i], dy = xy[2 * j + 1] - xy[2 * i + 1];
                len[i + 1] = len[i] + (float)Math.Sqrt(dx * dx + dy * dy);
            }
        }

        // the point at fraction u of the way round, u wrapping
        public V3 At(float u)
        {
            int n = xy.Length / 2;
            float d = (u - (float)Math.Floor(u)) * len[n];
            int i = Array.BinarySearch(len, d);
            if (i < 0) i = ~i - 1;
            i = Math.Min(i, n - 1);   // d can round up to the whole length
            int j = (i + 1) % n;
            float f = (d - len[i]) / (len[i + 1] - len[i]);
            float x = xy[2 * i] + (xy[2 * j] - xy[2 * i]) * f;
            float y = xy[2 * i + 1] + (xy[2 * j + 1] - xy[2 * i + 1]) * f;
            return new V3(x * scale, y * scale + yShift, 0);
        }
    }
}
