/*
 * Checks the choreography's timing, poses, swoop and palette against a Choreo built for a 16:9
 * aspect with default settings, so every time below is counted in 19-second scenes. It also checks
 * the quaternion product and slerp through Choreo.Rot. It reads the private bunny outline by
 * reflection to test how Curve wraps and walks by arc length.
 */
using System;
using System.Linq;
using System.Reflection;
using Xunit;

namespace HoppySaver
{
    public class ChoreoTests
    {
        /// <summary>
        /// xUnit builds a fresh test-class instance for each test, so this Choreo and the Kind
        /// array it fills never carry over between facts.
        /// </summary>
        readonly Choreo choreo = new Choreo(16f / 9, new Settings());

        [Fact]
        public void TimelinePicksSceneLocalTimeAndBlendAroundTheCrossfade()
        {
            int scene; float local, blend;
            choreo.Timeline(10, out scene, out local, out blend);
            Assert.Equal(0, scene); Assert.Equal(10f, local, 3); Assert.Equal(0f, blend);
            // At 19 - 2.25 = 16.75 s the blend must be exactly one half, which puts the centre of
            // the crossfade 2.25 s before the scene boundary.
            choreo.Timeline(19 - 2.25, out scene, out local, out blend);
            Assert.Equal(0, scene); Assert.Equal(0.5f, blend, 3);
            choreo.Timeline(2 * 19 + 1, out scene, out local, out blend);
            Assert.Equal(2, scene); Assert.Equal(1f, local, 3);
            // 3 * 19 + 1 = 58 s must land back in scene 0, so the cycle is three scenes long.
            choreo.Timeline(3 * 19 + 1, out scene, out local, out blend);
            Assert.Equal(0, scene);
        }

        [Fact]
        public void EvaluateGivesFiniteSizedPosesInEachSceneAndCrossfade()
        {
            // inside each scene, then inside each crossfade
            foreach (double t in new[] { 5, 24, 43, 17, 36, 55 })
            {
                Pose[] poses; float swoop;
                // 5, 24 and 43 s sit 5 s into scenes 0, 1 and 2, while 17, 36 and 55 s sit 2 s
                // before each boundary, inside a crossfade.
                int n = choreo.Evaluate(t, out poses, out swoop);
                Assert.True(n > 20);
                for (int i = 0; i < n; i++)
                {
                    Pose p = poses[i];
                    Assert.False(float.IsNaN(p.P.X + p.P.Y + p.P.Z) || float.IsInfinity(p.P.X + p.P.Y + p.P.Z), "t " + t + " pose " + i);
                    Assert.True(p.S >= 0);
                }
                // More than half the returned poses must have a positive size, so a scene that
                // shrank everything to zero fails even when every pose is finite.
                Assert.True(poses.Take(n).Count(p => p.S > 0) > n / 2);
                Assert.InRange(choreo.Kind.Take(n).Max(), 0, Choreo.KINDS - 1);
                // Every kind must lie in 0 to KINDS - 1, and the first two slots must hold kinds 0
                // and 1 at every sampled time.
                Assert.Equal(0, choreo.Kind[0]);
                Assert.Equal(1, choreo.Kind[1]);
            }
        }

        [Fact]
        public void QuiltSwoopsUpAndSetsDown()
        {
            Assert.Equal(0f, choreo.SwoopAmount(1f));
            Assert.Equal(1f, choreo.SwoopAmount(9f));
            Assert.Equal(0f, choreo.SwoopAmount(18f));
            Pose[] poses; float swoop;
            choreo.Evaluate(5, out poses, out swoop);
            Assert.Equal(0f, swoop);
            choreo.Evaluate(2 * 19 + 4.5, out poses, out swoop);   // quilt scene time 9: fully up
            Assert.Equal(1f, swoop);
        }

        [Fact]
        public void PaletteCrossfadesIntoTheNextScenes()
        {
            float[] meadow = choreo.Palette(5), rings = choreo.Palette(24), mid = choreo.Palette(19 - 2.25);
            Assert.NotEqual(meadow[0], rings[0]);
            Assert.Equal((meadow[0] + rings[0]) / 2, mid[0], 3);
            // Sampling 0.1 ms either side of the 19 s boundary checks that all nine palette
            // entries meet there to two decimals, with no jump.
            float[] end = choreo.Palette(19 - 1e-4), start = choreo.Palette(19 + 1e-4);
            for (int i = 0; i < 9; i++) Assert.Equal(start[i], end[i], 2);
        }

        [Fact]
        public void QuaternionProductRotatesAsRotSays()
        {
            Q a = Q.Axis(new V3(0.3f, 1, 0.1f), 0.7f), b = Q.Axis(new V3(1, -0.4f, 0.6f), -1.2f);
            V3 v = new V3(0.2f, -0.5f, 0.9f);
            V3 once = Choreo.Rot(a * b, v), twice = Choreo.Rot(a, Choreo.Rot(b, v));
            // Rot(a * b, v) must equal Rot(a, Rot(b, v)), so b acts first, as the Hamilton
            // product's comment says.
            Assert.Equal(0f, (once - twice).Len, 4);
            // A quarter turn about +Z must take +X to +Y, which fixes the turning sense; the axis
            // of length 2 also checks that Axis normalises it.
            V3 y = Choreo.Rot(Q.Axis(new V3(0, 0, 2), (float)Math.PI / 2), new V3(1, 0, 0));
            Assert.Equal(0f, (y - new V3(0, 1, 0)).Len, 4);
            // a turn of 4 is -2.28 the shorter way round: halfway is -1.14
            Q half = Q.Slerp(Q.Id, Q.Axis(new V3(0, 0, 1), 4f), 0.5f);
            // Axis(z, 4) has W = cos 2 ≈ -0.42, so its dot product with Id is negative and Slerp
            // flips b's sign; the result turns half of 4 - 2π.
            double h = (4 - 2 * Math.PI) / 2;
            Assert.Equal(0f, (Choreo.Rot(half, new V3(1, 0, 0)) - new V3((float)Math.Cos(h), (float)Math.Sin(h), 0)).Len, 4);
        }

        [Fact]
        public void BunnyCurveWrapsWalksByArcLengthAndReachesTheEarTips()
        {
            Curve head = (Curve)typeof(Choreo).GetField("bunnyHead", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // At keeps only the fractional part of u, so 2.3 maps to 0.3 and -0.25 maps to 0.75.
            Assert.Equal(0f, (head.At(0.3f) - head.At(2.3f)).Len, 4);
            Assert.Equal(0f, (head.At(-0.25f) - head.At(0.75f)).Len, 4);
            V3[] pts = Enumerable.Range(0, 400).Select(i => head.At(i / 400f)).ToArray();
            float[] steps = pts.Select((p, i) => (pts[(i + 1) % 400] - p).Len).ToArray();
            // Because At walks by arc length, 400 equal steps in u must give chords within 5% of
            // their mean length.
            Assert.True(steps.Max() < steps.Average() * 1.05f);
            // ear tips: outline radius 1.22 at angles 1.27 and 1.87, scaled 0.82 and shifted -0.22
            Assert.Equal(1.22 * Math.Sin(1.27) * 0.82 - 0.22, pts.Max(p => p.Y), 2);
        }
    }
}
