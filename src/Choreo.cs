/*
 * Drives a looping screensaver choreography by working out, for any time in seconds, a pose for
 * every object: position, rotation, size, glow, calm, an action value and a tint. The timeline
 * cycles through three scenes, each held for sceneLen seconds. In the last TRANS seconds of a
 * scene, the next scene is also computed into the second buffer `b` and blended into `a` with a
 * staggered hop. Finish then layers per-object spin and per-kind gestures onto `a`. `a`, `b` and
 * `Kind` grow together through Ensure, so an index always names the same object and kind in every
 * scene. Palette crossfades one three-colour set per scene on the same timeline.
 */
using System;

namespace HoppySaver
{
    // ---- choreography -----------------------------------------------
    internal class Choreo
    {
        /// <summary>
        /// Distance the renderer's camera stands back from the z = 0 plane; the renderer picks its
        /// field of view so that this plane spans y -1..1.
        /// </summary>
        public const float CAM_D = 3.0f;
        public const int KINDS = 10;
        /// <summary>
        /// Length of every crossfade in seconds; Wave also uses it as its shortest period.
        /// </summary>
        const float TRANS = 4.5f;
        /// <summary>
        /// Length of one bar in seconds; Beat repeats with this period.
        /// </summary>
        public const float BAR = 2.0f;
        /// <summary>
        /// Per-kind size multipliers, read through KindSize and applied on top of each pose's S.
        /// </summary>
        static readonly float[] KSIZE =
            { 1.25f, 1.05f, 0.78f, 1.00f, 0.90f, 1.00f, 1.05f, 0.85f, 1.05f, 0.95f };
        /// <summary>
        /// Probability of each kind for hashed indices; the entries add up to 1.00, and PickKind
        /// walks them cumulatively.
        /// </summary>
        static readonly float[] KWEIGHT =
            { 0.08f, 0.08f, 0.21f, 0.10f, 0.10f, 0.08f, 0.09f, 0.08f, 0.08f, 0.10f };

        /// <summary>
        /// Width over height of the view; the renderer rewrites it whenever its target is resized,
        /// and every scene reads it afresh.
        /// </summary>
        public float Aspect;
        /// <summary>
        /// Multiplies the spacing between objects in every scene and divides their base size, so a
        /// larger value gives fewer objects that are also smaller.
        /// </summary>
        readonly float dens;
        readonly float sceneLen;  // seconds each scene is held before crossfading

        /// <summary>
        /// Pose buffers: the current scene is written into `a`, and the next scene goes into `b`
        /// only during a crossfade. `a` also holds the blended, finished result that Evaluate hands
        /// out, so its contents change on the next call.
        /// </summary>
        Pose[] a = new Pose[0], b = new Pose[0];
        /// <summary>
        /// Kind of each object by index, read by the renderer to group its draws; entries beyond
        /// the live count are kept and reused.
        /// </summary>
        public int[] Kind = new int[0];

        public Choreo(float aspect, Settings st)
        {
            Aspect = aspect;
            dens = st.DensityScale;
            sceneLen = st.SceneSeconds;
            // Builds the shared bunny curve that Loop samples; it is static and built only once.
            BuildCurves();
        }

        /// <summary>
        /// Cheap deterministic pseudo-random value in [0, 1): the fractional part of a large
        /// multiple of a sine of the index and salt. Different salts give independent-looking draws
        /// for the same index.
        /// </summary>
        static float Hash(int i, int salt)
        {
            double v = Math.Sin(i * 12.9898 + salt * 78.233) * 43758.5453;
            return (float)(v - Math.Floor(v));
        }
        /// <summary>
        /// Clamps x to 0..1, then applies the cubic smoothstep 3x²-2x³, whose slope is zero at both
        /// ends.
        /// </summary>
        static float Smooth(float x)
        {
            x = Math.Max(0, Math.Min(1, x));
            return x * x * (3 - 2 * x);
        }
        static float Sin(double x) { return (float)Math.Sin(x); }
        static float Cos(double x) { return (float)Math.Cos(x); }
        /// <summary>
        /// Remainder that stays in [0, m) for positive m, even when x is negative, e.g. Mod(-0.5,
        /// 2) = 1.5.
        /// </summary>
        static float Mod(float x, float m)
        {
            float r = x % m;
            return r < 0 ? r + m : r;
        }
        // a quick rise and an exponential fade
        static float Env(float x)
        {
            // Rises over 0.08 s and decays with a time constant of 0.3 s. Negative inputs return
            // 0, so a delayed knock stays silent until its onset.
            if (x < 0) return 0;
            return Smooth(x / 0.08f) * (float)Math.Exp(-x / 0.3f);
        }

        // a strong knock then two lighter ones, every two seconds
        public static float Beat(float t)
        {
            // Knocks at 0, 0.5 and 1.0 s into the bar with weights 1, 0.55 and 0.35. A tail is cut
            // when the bar wraps, but by then it is about 0.001, so the jump can't be seen. At t =
            // 0.08, for example, the first term is Smooth(1)·e^-0.27 ≈ 0.77.
            float to = Mod(t, BAR);
            return Env(to) + 0.55f * Env(to - 0.5f) + 0.35f * Env(to - 1f);
        }

        /// <summary>
        /// Maps h in [0, 1) to a kind by cumulative weight; e.g. h = 0.40 passes 0.37 after kind 2
        /// and stops at 0.47, giving kind 3. The final return catches h left just below 1 by float
        /// rounding.
        /// </summary>
        int PickKind(float h)
        {
            float acc = 0;
            for (int k = 0; k < KINDS; k++)
            {
                acc += KWEIGHT[k];
                if (h < acc) return k;
            }
            return KINDS - 1;
        }

        void Ensure(int n)
        {
            // Buffers only grow, at least doubling, so repeated scene sizes don't cause repeated
            // resizing.
            if (a.Length >= n) return;
            int gn = Math.Max(n, a.Length * 2);
            Array.Resize(ref a, gn);
            Array.Resize(ref b, gn);
            int old = Kind.Length;
            Array.Resize(ref Kind, gn);
            // A new kind depends only on its index, so growing in any order gives every index the
            // same kind.
            for (int i = old; i < gn; i++) Kind[i] = PickKind(Hash(i, 1));
            // guarantee one of each while space allows
            Kind[0] = 0;
            // These two are rewritten on every growth and would override any hashed kind at
            // indices 0 and 1.
            if (gn > 1) Kind[1] = 1;
        }

        // timeline: scene index, local time in scene, crossfade amount
        public void Timeline(double t, out int scene, out float local, out float blend)
        {
            // Scene cycles 0, 1, 2 every sceneLen seconds, and local is the time since the scene
            // began. For example, with sceneLen 20 and t = 57: cyc = 2.85, scene 2, local 17. The
            // crossfade starts at 15.5, so blend = Smooth(1.5/4.5) ≈ 0.26, and it reaches 1 just
            // as the next scene begins.
            float len = sceneLen;
            double cyc = t / len;
            scene = (int)Math.Floor(cyc) % 3;
            local = (float)(t - Math.Floor(cyc) * len);
            blend = local > len - TRANS ? Smooth((local - (len - TRANS)) / TRANS) : 0f;
        }

        // one palette per scene, crossfaded with the scenes
        static readonly float[][] PAL =
        {
            new float[] { 1.00f, 0.28f, 0.66f, 1.00f, 0.84f, 0.14f, 0.050f, 0.020f, 0.09f },
            new float[] { 0.15f, 1.00f, 0.68f, 0.70f, 0.35f, 1.00f, 0.020f, 0.040f, 0.09f },
            new float[] { 0.62f, 0.30f, 1.00f, 1.00f, 0.52f, 0.28f, 0.070f, 0.020f, 0.07f }
        };
        /// <summary>
        /// Returns three RGB triples (c0, c1, c2) that move from this scene's set towards the next
        /// scene's set by the same blend that Evaluate uses.
        /// </summary>
        public float[] Palette(double t)
        {
            int s; float lt, bl; Timeline(t, out s, out lt, out bl);
            float[] c0 = PAL[s], c1 = PAL[(s + 1) % 3];
            float[] r = new float[9];
            for (int i = 0; i < 9; i++) r[i] = c0[i] + (c1[i] - c0[i]) * bl;
            return r;
        }

        // ---- scene 1: enchanted meadow ---------------------------------
        int SceneMeadow(bool toB, float t)
        {
            float asp = Aspect;
            // Lanes are sp apart vertically, and objects are ls apart along a lane. With dens 1
            // and aspect 16:9: 11 lanes, w ≈ 4.36, 15 per lane, so 165 objects.
            float sp = 0.25f * dens, ls = 0.31f * dens;
            // Enough lanes to cover y from -1.15 to +1.15, plus one more.
            int lanes = (int)Math.Ceiling(2.3f / sp) + 1;
            float w = 2 * asp + 0.8f;
            int per = (int)Math.Ceiling(w / ls);
            int n = lanes * per;
            Ensure(n);
            Pose[] outp = toB ? b : a;
            // Not the renderer's camera: a slowly drifting point from which the beat ripple
            // spreads.
            V3 cam = new V3(0.65f * asp * (float)Math.Sin(0.08 * t + 1), 0.45f * (float)Math.Sin(0.11 * t), 0);
            for (int l = 0; l < lanes; l++)
            {
                float y0 = -1.15f + l * sp;
                float dir = (l % 2 == 0) ? 1f : -1f;
                float speed = 0.09f + 0.05f * Hash(l, 3);
                float pitch = w / per;
                for (int s = 0; s < per; s++)
                {
                    int idx = l * per + s;
                    // position along lane (x of flight)
                    float xf = Mod(s * pitch + t * speed * dir + Hash(l, 5) * w, w) - w / 2;
                    // ribbon-loop path: sine drift + slow wind-gust sway of the whole lane
                    float y = y0 + 0.06f * (float)Math.Sin(xf * 2.1 + l * 1.3 + t * 0.12)
                                 + 0.03f * (float)Math.Sin(xf * 4.3 - l);
                    float slope = 0.06f * 2.1f * (float)Math.Cos(xf * 2.1 + l * 1.3 + t * 0.12);
                    // Each object hops once per second at its own phase; s2 = sin²(π·ph) is the
                    // hop height.
                    float ph = Mod(t + Hash(idx, 4), 1f);
                    float s2 = (float)Math.Sin(Math.PI * ph);
                    s2 *= s2;
                    if (Kind[idx] == 9) s2 = 0.5f + 0.5f * (float)Math.Sin(t * 1.3 + idx); // a hug sways slowly instead
                    V3 p = new V3(xf, y + 0.055f * s2, 0);
                    // The beat is delayed by 0.5 s per unit of distance from the drifting point.
                    float pr = Beat(t - (p - cam).Len * 0.5f);       // ripple through the chain
                    p = p + new V3(0, 0, 0.12f * pr - 0.04f + 0.04f * (float)Math.Sin(t * 0.4 + idx) + 0.04f * s2);
                    // lie flat, banked on the ribbon slope
                    Q bank = Q.Axis(new V3(0, 0, 1), 0.5f * (float)Math.Atan(slope) - 0.10f * dir * (float)(Math.Cos(Math.PI * ph)) * (Kind[idx] == 9 ? 0 : 1));
                    Q q = bank * Q.Axis(new V3(0, 1, 0), dir * 0.3f + 0.15f * (float)Math.Sin(t * 0.3 + idx * 0.7))
                               * Q.Axis(new V3(1, 0, 0), 0.10f * (float)Math.Cos(t * 0.37 + idx) - 0.10f * pr);
                    outp[idx].P = p;
                    outp[idx].R = q;
                    // size swells a little on the beat
                    outp[idx].S = 0.105f / dens * (1f + 0.10f * pr) * (0.92f + 0.16f * Hash(idx, 9));
                    outp[idx].Glow = 0.9f * pr;
                    outp[idx].Calm = 0.40f;
                }
            }
            return n;
        }

        // ---- scene 2: expanding rings ----------------------------------
        public static float EggR(double th)
        {
            // Polar radius of an ellipse with vertical semi-axis 1 and a horizontal semi-axis
            // narrowed by 18% where sin is positive, which gives an egg that is narrower on top.
            // At th = 0 the radius is 0.76, at ±π/2 it is 1, and it is never above 1 because ex
            // stays below 1.
            double c = Math.Cos(th), s = Math.Sin(th);
            double ex = 0.76 * (1 - 0.18 * s);
            return (float)(1 / Math.Sqrt(c / ex * (c / ex) + s * s));
        }
        int SceneRings(bool toB, float t)
        {
            float asp = Aspect;
            V3 cam = new V3(0.18f * asp * (float)Math.Sin(0.07 * t), 0.08f * (float)Math.Sin(0.11 * t + 1), 0);
            float r0 = 0.48f;
            // The outermost radius reaches past the view's corner distance, so rings vanish off
            // screen.
            float rMax = (float)Math.Sqrt(asp * asp + 1) + 0.25f * asp + 0.4f;
            float rMid = r0 + 0.55f * (rMax - r0);
            // seven rings; count per ring sized by the middle ring
            int per = Math.Max(8, (int)Math.Round(2 * Math.PI * rMid * 0.9f / (0.27f * dens)));
            // Index 0 is the centre figure, 1 is its companion, and ring k fills 2 + k·per onward.
            // With dens 1 and aspect 16:9, rMid ≈ 1.80, per = 38 and n = 268.
            int n = 2 + 7 * per;
            Ensure(n);
            Pose[] outp = toB ? b : a;

            float glow = Beat(t);
            // the centre figure
            outp[0].P = cam + new V3(-0.08f, -0.02f, 0.20f);
            outp[0].R = Q.Axis(new V3(0, 1, 0), 0.28f * (float)Math.Sin(t * 0.4)) * Q.Axis(new V3(1, 0, 0), 0.06f * (float)Math.Sin(t * 0.3));
            outp[0].S = 0.34f * (1 + 0.04f * glow);
            outp[0].Glow = glow;
            outp[0].Calm = 1f;
            // a small companion beside it
            outp[1].P = cam + new V3(0.34f, -0.24f, 0.32f);
            outp[1].R = Q.Axis(new V3(1, 0, 0), 0.30f) * Q.Axis(new V3(0, 1, 0), 0.4f * (float)Math.Sin(t * 0.25));
            outp[1].S = 0.14f * (1 + 0.06f * glow);
            outp[1].Glow = 0.6f + glow;
            outp[1].Calm = 1f;

            // Each ring runs a 16 s cycle, offset by 16/7 s from its neighbour; gen counts how
            // many times it has restarted.
            for (int k = 0; k < 7; k++)
            {
                float cyc = 16f / 7;
                float ct = t + k * cyc;                 // seven rings: a full cycle every 16s, staggered
                float ph = Mod(ct, 16f) / 16f;
                int gen = (int)Math.Floor(ct / 16f);
                // Eases out, so a ring expands fast at first and slows near the edge.
                float fr = 1 - (float)Math.Pow(1 - ph, 1.6);
                float rr = r0 + (rMax - r0) * fr;
                // Spin direction and the hashed angle offset change with each generation, so a
                // restarted ring doesn't repeat itself.
                float dir = ((gen + k) % 2 == 0) ? 1 : -1;
                float tilt = 0.22f * (float)Math.Sin(t * 0.35 + k * 1.7 + gen);
                float spin = dir * 0.045f * t + Hash(gen * 7 + k, 7);
                float pr = Beat(t - 0.25f * rr);                 // the wave runs outward from the centre
                // Size is zero at the start and the end of the cycle, so the jump from rMax back
                // to r0 happens while the ring is invisible.
                float env = Smooth(ph / 0.12f) * (1 - Smooth((ph - 0.82f) / 0.18f));
                for (int i = 0; i < per; i++)
                {
                    int idx = 2 + k * per + i;
                    float ang = ((float)i / per + spin) * (float)(2 * Math.PI);
                    float r = rr * EggR(ang - tilt) * (1 + 0.03f * (float)Math.Sin(ang * 8 + t * 0.9) + 0.02f * pr);
                    V3 pos = new V3((float)Math.Cos(ang), (float)Math.Sin(ang), 0);
                    // raised mid-way out, with a tiny side nod
                    float nod = (float)Math.Sin(t * 0.9 + i * 0.9 + k);
                    V3 p = cam + pos * r + new V3(0, 0.02f * nod, 0.30f * (float)Math.Sin(Math.PI * fr) + 0.10f * pr);
                    V3 tg = new V3(-pos.Y, pos.X, 0);
                    Q q = Q.Axis(new V3(0, 0, 1), 0.20f * dir * (float)Math.Sin(ang + t * 0.25))
                        * Q.Axis(tg, -0.32f * (1 - fr) - 0.10f * pr)
                        * Q.Axis(new V3(0, 1, 0), dir * 0.25f + 0.20f * (float)Math.Sin(t * 0.45 + i * 1.3 + k));
                    outp[idx].P = p;
                    outp[idx].R = q;
                    outp[idx].S = (0.105f / dens) * env * (0.78f + 0.32f * fr) * (1 + 0.10f * pr) * (0.92f + 0.16f * Hash(idx, 9));
                    outp[idx].Glow = pr + 0.5f * (1 - Smooth(ph / 0.2f));        // brighter while the ring is young
                    outp[idx].Calm = 0.55f;
                }
            }
            return n;
        }
        public static V3 Rot(Q q, V3 v)
        {
            // Rotates v by q as v + 2w(u×v) + u×(2 u×v), which is correct only for a unit
            // quaternion.
            V3 u = new V3(q.X, q.Y, q.Z);
            V3 tt = V3.Cross(u, v) * 2;
            return v + tt * q.W + V3.Cross(u, tt);
        }

        // ---- scene 3: stained-glass quilt, that swoops up, pauses, and sets down -
        // on a 19s cycle the flight path morphs into a bunny silhouette from 8s to 10.5s
        const float CYC = 19f;
        static float BunnyR(double th)
        {
            // u wraps th into [0, 2π). The radius is a circle of 0.56 with two narrow Gaussian
            // bumps 0.3 rad either side of straight up, the ears.
            double u = th - Math.Floor(th / (2 * Math.PI)) * 2 * Math.PI;
            return (float)(0.56 + 0.66 * Math.Exp(-Math.Pow((u - 1.27) / 0.115, 2))
                                 + 0.66 * Math.Exp(-Math.Pow((u - 1.87) / 0.115, 2)));
        }
        static Curve bunnyHead;
        static void BuildCurves()
        {
            // The static guard makes later Choreo instances reuse the first curve.
            if (bunnyHead != null) return;
            float[] body = new float[2 * 1440];
            for (int i = 0; i < 1440; i++)
            {
                // 1440 samples start at the bottom (-π/2) and run once round counter-clockwise.
                double th = -Math.PI / 2 + i * 2 * Math.PI / 1440;
                double rr = BunnyR(th);
                body[2 * i] = (float)(rr * Math.Cos(th));
                body[2 * i + 1] = (float)(rr * Math.Sin(th));
            }
            bunnyHead = new Curve(body, 0.82f, -0.22f);
        }

        // which part of the painted egg a point falls in: 0 outside, 1 body, 2 zigzag band, 3 dot rows
        static int EggCell(V3 p, float rr, out float edge)
        {
            // Coordinates are scaled by rr, and edge > 0 inside a slightly enlarged egg. For the
            // point (0, 0): edge = 1.06 and zig = 0.13, so |y - zig| is not below 0.13 and the
            // zigzag test fails. Neither dot row holds y = 0, so the result is 1, the body.
            float x = p.X / rr, y = p.Y / rr;
            float ex = 0.84f * (1 - 0.18f * y);
            float d2 = x / ex * (x / ex) + y * y;
            edge = 1.06f - (float)Math.Sqrt(d2);
            if (edge <= 0) return 0;
            // Triangle wave in x with period 1/2.6, running between -0.03 and 0.13. The band test
            // runs before the dot tests, so the zigzag wins where the two overlap.
            float zig = 0.05f + 0.16f * Math.Abs(Mod(x * 2.6f, 1f) * 2 - 1) - 0.08f;
            if (Math.Abs(y - zig) < 0.13f) return 2;
            float up = y - 0.52f, dn = y + 0.48f;
            // Dot rows near y = 0.52 and y = -0.48, with dots 0.44 of a period wide; the upper row
            // is shifted half a period.
            if (Math.Abs(up) < 0.12f && Math.Abs(Mod(x * 2.6f + 0.5f, 1f) - 0.5f) < 0.22f) return 3;
            if (Math.Abs(dn) < 0.12f && Math.Abs(Mod(x * 2.6f, 1f) - 0.5f) < 0.22f) return 3;
            return 1;
        }

        // flight path: a tilted ribbon loop that morphs into the bunny outline
        static V3 Loop(float th, float morph, float t)
        {
            // The ribbon is a wide loop, 1.55 across, with drifting wobble in y and a figure-eight
            // depth in z. It is blended towards the bunny outline by morph.
            float s = Sin(th), c = Cos(th);
            V3 ribbon = new V3(1.55f * c,
                0.62f * s * (1 + 0.2f * Sin(2 * th + t * 0.6)) + 0.1f * Sin(3 * th - t * 0.8),
                0.42f * Sin(2 * th) + 0.15f * Cos(3 * th + t * 0.5));
            V3 e = bunnyHead.At(th / (2 * (float)Math.PI));
            V3 bunny = new V3(e.X, e.Y, 0.12f * Sin(3 * th));
            V3 g = V3.Lerp(ribbon, bunny, morph);
            // Slow tilts about a skewed y axis and about x fall to 30% while morphed, and a z roll
            // appears only while morphed, so the silhouette stays readable.
            return Rot(Q.Axis(new V3(0.3f, 1, 0.1f), 0.3f * Sin(t * 0.17) * (1 - 0.7f * morph))
                     * Q.Axis(new V3(1, 0, 0), 0.2f * Sin(t * 0.13 + 1) * (1 - 0.7f * morph))
                     * Q.Axis(new V3(0, 0, 1), 0.1f * Sin(t * 0.15) * morph), g);
        }

        static float Morph(float t)
        {
            // Within the 19 s cycle: 0 until 8 s, easing to 1 by 10.5 s, then held until the cycle
            // wraps. The jump back to 0 at the wrap is hidden because every tile is back on the
            // wall by 16.5 s.
            return t < 8 ? 0f : t < 10.5f ? Smooth((t - 8) / 2.5f) : 1f;
        }
        // how far the quilt has swooped up (0..1) at scene time lt
        public float SwoopAmount(float lt)
        {
            // Matches the quilt's own timing: up from 2.5 to 5.5 s, held until 13.5 s, and down by
            // 16.5 s.
            float t = Mod(lt, CYC);
            if (t < 2.5f) return 0;
            if (t < 5.5f) return Smooth((t - 2.5f) / 3f);
            if (t < 13.5f) return 1;
            if (t < 16.5f) return 1 - Smooth((t - 13.5f) / 3f);
            return 0;
        }

        int SceneQuilt(bool toB, float t, float lt)
        {
            float asp = Aspect;
            // The tile grid covers the full view (2·aspect by 2). With dens 1 and aspect 16:9: nx
            // = 16, ny = 9, n = 144.
            float a2 = 1f, ls = 0.235f * dens;
            int nx = (int)Math.Ceiling(2 * asp / ls);
            int ny = (int)Math.Ceiling(2 * a2 / ls);
            int n = nx * ny;
            Ensure(n);
            Pose[] o = toB ? b : a;
            // Objects per strand, rounded up (144 → 48), so idx/3 spreads each strand once around
            // the loop.
            int per = (n + 3 - 1) / 3;
            float cl = Mod(lt, CYC);
            float m = Morph(cl);
            float dgR = (float)Math.Sqrt(asp * asp + a2 * a2);
            // Each tile gets two poses: a wall pose in the flat mosaic and a flight pose on the
            // loop. The mix u between them depends on the cycle time.
            for (int idx = 0; idx < n; idx++)
            {
                int i = idx % nx, j = idx / nx;
                V3 p = new V3((i - (nx - 1) * 0.5f) * ls, (j - (ny - 1) * 0.5f) * ls, 0);
                float dg = p.Len / dgR;
                float edge;
                int cell = EggCell(p, 0.95f, out edge);
                bool inEgg = cell > 0;
                float rim = Beat(t - p.Len * 0.6f);
                float phn = (p.X + asp) / (2 * asp);
                float wv = (float)Math.Sin(phn * 6 - t * 1.2 + p.Y * 1.7);
                float wvD = (float)Math.Cos(phn * 6 - t * 1.2 + p.Y * 1.7);
                // Tiles outside the egg twinkle: a sixth power of a shifted sine, so they flash
                // briefly.
                float tw = inEgg ? 0f : (float)Math.Pow(0.5 + 0.5 * Math.Sin(t * 2.0 + Hash(idx, 12) * 40), 6);
                Pose wall = new Pose();
                wall.P = p + new V3(0, 0.02f * wv, (inEgg ? 0.12f : 0) + 0.09f * wv + 0.05f * rim);
                wall.R = Q.Axis(new V3(0, 1, 0), -0.30f * wvD) * Q.Axis(new V3(1, 0, 0), 0.1f * (float)Math.Sin(t * 0.5 + idx));
                wall.S = (0.105f / dens) * (inEgg ? (1.06f + 0.08f * rim) : (0.92f + 0.12f * tw));
                wall.Glow = inEgg ? (0.45f + 0.50f * rim) : (0.15f + 0.9f * tw);
                wall.A = 0;
                // tint band by cell: 1 egg body, 2 zigzag band, 3 outside, 4 dot rows
                int k = cell == 1 ? 1 : (cell == 2 ? 2 : (cell == 0 ? 3 : 4));
                // Band k goes in the integer part (k = floor(Tint/2)) and a blend strength of 0.85
                // above 2k; e.g. the zigzag band gives 4.85.
                wall.Tint = 2 * k + 0.85f;
                // flight: three strands along the loop
                int band = idx % 3;
                // Strand positions are evenly spaced along the loop and creep forward at 0.16
                // rad/s.
                float tm = (float)((idx / 3) / (float)per * 2 * Math.PI + t * 0.16f); // loop parameter
                V3 np = Loop(tm, m, t);
                V3 dn = Loop(tm + 0.01f, m, t) - np;                           // tangent
                V3 ta = dn.Norm;
                // A frame around the path from a finite-difference tangent: u1 lies in the xy
                // plane and u2 completes the frame.
                V3 u1 = V3.Cross(ta, new V3(0, 0, 1)).Norm;
                V3 u2 = V3.Cross(ta, u1);
                if (band < 2)                                                  // two strands wind around the path
                {
                    float ph = tm * 6 + t * 0.8f + band * 3.14159f;
                    // Strands 0 and 1 are half a turn apart on the helix, and they pull in towards
                    // the path as the bunny forms.
                    np = np + (u1 * (float)Math.Cos(ph) + u2 * (float)Math.Sin(ph)) * (0.18f - 0.15f * m);
                }
                Pose flight = new Pose();
                flight.P = new V3(np.X * 1.05f, np.Y, np.Z - 0.15f);
                flight.R = Q.Axis(new V3(0, 0, 1), -0.2f * (float)Math.Atan2(ta.Y, ta.X) * (1 - m)) * Q.Axis(new V3(0, 1, 0), 0.4f * (float)Math.Sin(tm * 2 + t * 0.4)) * Q.Axis(new V3(1, 0, 0), 0.15f * (float)Math.Sin(t * 0.5 + idx));
                flight.S = (band < 2 ? 0.120f : 0.105f) * (1 - 0.28f * m) / dens;
                flight.Glow = 0.35f + 0.65f * (float)Math.Pow(0.5 + 0.5 * Math.Sin(tm * 4 - t * 1.6 + band), 4);
                flight.A = 0;
                flight.Tint = 0;
                float u;
                // Lift-off is delayed by up to 1.4 s with distance from the centre and takes 1.6
                // s, so the corners land in flight at 5.5 s. The return is hashed randomly over
                // 1.3 s plus 1.7 s, which ends by 16.5 s, in step with SwoopAmount.
                if (cl < 2.5f) u = 0;
                else if (cl < 13.5f) u = Smooth((cl - 2.5f - 1.4f * dg) / 1.6f);
                else u = 1 - Smooth((cl - 13.5f - 1.3f * Hash(idx, 13)) / 1.7f);
                // An extra arc of up to 0.6 towards the camera peaks halfway between wall and
                // flight.
                o[idx].P = V3.Lerp(wall.P, flight.P, u) + new V3(0, 0, 0.6f * (float)Math.Sin(Math.PI * u));
                o[idx].R = Q.Slerp(wall.R, flight.R, u);
                o[idx].S = wall.S + (flight.S - wall.S) * u;
                o[idx].Glow = wall.Glow + (flight.Glow - wall.Glow) * u;
                o[idx].Calm = 0.45f;
                // The band stays, and the blend part fades as the tile leaves the wall.
                o[idx].Tint = TintScale(wall.Tint, 1 - u);
            }
            return n;
        }

        // keeps the band of a scripted tint weight and scales its blend part by k
        public static float TintScale(float w, float k)
        {
            // Weights below 2 give 0. Example: w = 4.85, k = 0.5 → c = 2, so 4 + 0.85·0.5 = 4.425;
            // at k = 0 the result is exactly 4, and the band survives.
            float c = (float)Math.Floor(w / 2);
            if (c <= 0) return 0;
            return c * 2 + (w - c * 2) * Math.Max(0, Math.Min(1, k));
        }

        int Scene(int id, bool toB, float t, float lt)
        {
            Pose[] o = toB ? b : a;
            // Only the quilt writes Tint, so clearing the whole buffer first stops earlier quilt
            // tints from showing in the other scenes.
            for (int i = 0; i < o.Length; i++) o[i].Tint = 0;
            if (id == 0) return SceneMeadow(toB, t);
            if (id == 1) return SceneRings(toB, t);
            return SceneQuilt(toB, t, lt);
        }

        // poses for the given time, crossfading into the next scene near the end of each
        public int Evaluate(double time, out Pose[] outp, out float swoop)
        {
            int scene; float local, blend;
            // The current scene always goes into `a`; the next scene into `b` only while blend >
            // 0.
            Timeline(time, out scene, out local, out blend);
            float t = (float)time;
            int next = (scene + 1) % 3;
            // The quilt's clock keeps running across the boundary. As the next scene it runs from
            // 0 at the start of the crossfade to TRANS at its end, and once current it resumes at
            // local + TRANS.
            float lt = scene == 2 ? local + TRANS : 0f;
            float ltNext = next == 2 ? Math.Max(0f, local - (sceneLen - TRANS)) : 0f;
            int n = Scene(scene, false, t, lt);
            // Swoop fades out while the quilt crossfades away; the other scenes give 0.
            swoop = scene == 2 ? SwoopAmount(lt) * (1 - blend) : 0f;
            if (blend <= 0)
            {
                Finish(n, t);
                outp = a;
                return n;
            }
            int nb = Scene(next, true, t, ltNext);
            int m = Math.Max(n, nb);
            Ensure(m);
            for (int i = 0; i < m; i++)
            {
                // An object that exists in only one scene borrows that scene's pose on the missing
                // side with size 0, so it grows from nothing or shrinks to nothing in place. Stale
                // entries beyond both counts are never read.
                Pose p = i < n ? a[i] : b[i];
                Pose q = i < nb ? b[i] : a[i];
                float s0 = i < n ? p.S : 0f;
                float s1 = i < nb ? q.S : 0f;
                // Objects start up to 0.35 of the blend later, chosen by hash. Since (1 -
                // 0.35h)/0.65 ≥ 1, every object is fully moved across by blend = 1.
                float f = Smooth((blend - 0.35f * Hash(i, 17)) / 0.65f);
                float arc = Sin(Math.PI * f);                                  // hop across on the way
                a[i].P = V3.Lerp(p.P, q.P, f) + new V3(0, 0.26f * arc * arc, 0.45f * arc);
                a[i].R = Q.Slerp(p.R, q.R, f);
                a[i].S = s0 + (s1 - s0) * f;
                a[i].Glow = p.Glow + (q.Glow - p.Glow) * f;
                a[i].Calm = p.Calm + (q.Calm - p.Calm) * f;
                float w0 = i < n ? p.Tint : 0f;
                float w1 = i < nb ? q.Tint : 0f;
                // The old scene's tint strength fades over the first half and the new one's rises
                // over the second half, so the two bands never mix.
                a[i].Tint = f < 0.5f ? TintScale(w0, 1 - 2 * f) : TintScale(w1, 2 * f - 1);
            }
            Finish(m, t);
            outp = a;
            return m;
        }

        static Q Spin(int i, float t)
        {
            // A small wobble about three axes, with hashed rates and phases per object.
            Q q = Q.Axis(new V3(0, 1, 0), 0.36f * (float)Math.Sin(t * (0.42 + 0.33 * Hash(i, 21)) + i))
                * Q.Axis(new V3(1, 0, 0), 0.11f * (float)Math.Sin(t * (0.38 + 0.28 * Hash(i, 22)) + 2 * i))
                * Q.Axis(new V3(0, 0, 1), 0.08f * (float)Math.Sin(t * (0.33 + 0.28 * Hash(i, 31)) + 3 * i));
            // occasional clean spin: a full turn at a time, then still
            float period = 9 + 8 * Hash(i, 26), ph = t / period + Hash(i, 27) * 7;
            // Each cycle lasts 9–17 s; ci numbers the cycles, and ri reseeds the draws for every
            // cycle and object.
            int ci = (int)Math.Floor(ph);
            float f = ph - ci;
            int ri = ci * 7919 + i * 31;
            float rot = 2.8f + 1.4f * Hash(ri, 28), w = rot / period;
            // In about 35% of cycles the object makes one full turn over the first 2.8–4.2 s,
            // eased by a half cosine and turning a hashed way round. A whole turn ends where it
            // began, so nothing jumps when it stops.
            if (Hash(ri, 29) < 0.35f && f < w)
            {
                float e = 0.5f - 0.5f * (float)Math.Cos(Math.PI * f / w);
                q = q * Q.Axis(new V3(0, 1, 0), e * 2 * (float)Math.PI * (Hash(ri, 34) < 0.5 ? -1 : 1));
            }
            return q;
        }
        /// <summary>
        /// Each object repeats a period of 4.5–7.5 s. For the first 2.6 s it oscillates at sin(6w),
        /// eased in and out over 0.4 s, and then it holds at 0.
        /// </summary>
        static float Wave(int i, float t)
        {
            float period = TRANS + 3f * Hash(i, 46);
            float w = Mod(t + Hash(i, 47) * period, period);
            if (w > 2.6f) return 0;
            return Smooth(w / 0.4f) * Smooth((2.6f - w) / 0.4f) * (float)Math.Sin(w * 6);
        }
        void Finish(int n, float t)
        {
            for (int i = 0; i < n; i++)
            {
                int k = Kind[i];
                Q spin = Spin(i, t);
                // calmer kinds keep less of the spin
                float im = Math.Max(a[i].Calm, 0.3f);
                if (k == 0 || k == 3 || k == 4 || k == 9) im = Math.Max(im, 0.6f);
                else if (k == 8 || k == 6 || k == 1) im = Math.Max(im, 0.5f);
                spin = Q.Slerp(spin, Q.Id, im);
                // Spin is applied after the scene's rotation, in the object's own frame.
                a[i].R = a[i].R * spin;
                // per-kind signature gestures layered on top
                if (k == 2)      // wobbles while turning
                    a[i].R = a[i].R * Q.Axis(new V3(0, 0, 1), 0.2f * (float)Math.Sin(t * 1.1 + Hash(i, 52) * 6.28))
                                    * Q.Axis(new V3(0, 1, 0), t * (0.35f + 0.25f * Hash(i, 53)) + Hash(i, 54) * 6.28f);
                else if (k == 7) // a slow steady turn
                    a[i].R = a[i].R * Q.Axis(new V3(0, 1, 0), t * 0.3f + Hash(i, 55) * 6.28f);
                else if (k == 5) // a gentle rock
                    a[i].R = a[i].R * Q.Axis(new V3(0, 0, 1), 0.18f * (float)Math.Sin(t * 0.7 + Hash(i, 56) * 6.28));
                // action field per kind
                if (k == 0)      // an occasional wave
                    a[i].A = Wave(i, t);
                else if (k == 9) // a slow breath
                {
                    // A smoothstep of a sinusoid, so A goes from 0 to 1 with soft turns at both
                    // ends.
                    float s = 0.5f + 0.5f * (float)Math.Sin(t * 4.2 + Hash(i, 57) * 6.28);
                    a[i].A = s * s * (3 - 2 * s);
                }
                else a[i].A = 0;
            }
        }

        /// <summary>
        /// Size multiplier for kind k, with k in 0..KINDS-1.
        /// </summary>
        public float KindSize(int k) { return KSIZE[k]; }
    }
}
