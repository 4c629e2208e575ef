/*
 * Drives the real saver window through OpenGL: it renders one frame at t = 5 in SDR and in HDR and
 * reads the pixels back. It also loads a settings file with good and bad lines. It runs
 * Program.Main with the preview and configure arguments and checks that it returns. Frame owns the
 * window for one draw and disposes it once the pixels are read.
 */
using System.IO;
using System.Linq;
using System.Threading;
using OpenTK.Graphics.OpenGL;
using Xunit;

namespace HoppySaver
{
    // the window and its GL context need an X display: run under xvfb-run
    public class SaverTests
    {
        [Fact]
        public void SaverWindowDrawsTheSceneAndHdrGivesOtherPixels()
        {
            int[] sdr = Frame(new Settings()), hdr = Frame(new Settings { Hdr = true });
            Assert.True(sdr.Distinct().Count() > 100, "one flat colour");
            // the objects' glossy highlights: the sky and hills alone stay below this
            Assert.True(sdr.Count(c => (c >> 16 & 255) > 230 || (c >> 8 & 255) > 230 || (c & 255) > 230) > sdr.Length / 20, "no objects");
            // The same frame drawn with Hdr set must differ in at least one pixel.
            Assert.NotEqual(sdr, hdr);
        }

        static int[] Frame(Settings st)
        {
            using (SaverForm form = new SaverForm(st))
            {
                form.Show();
                form.Renderer.Draw(5);
                // Each int receives one pixel's four BGRA bytes, which the channel checks above
                // pick apart by shifting.
                int[] px = new int[form.ClientSize.Width * form.ClientSize.Height];
                // the window is not exposed yet; Mesa's swap copies the back buffer out and keeps it
                GL.ReadBuffer(ReadBufferMode.Back);
                GL.ReadPixels(0, 0, form.ClientSize.Width, form.ClientSize.Height, PixelFormat.Bgra, PixelType.UnsignedByte, px);
                return px;
            }
        }

        [Fact]
        public void SettingsFileSetsValuesAndKeepsDefaultsForBadOnes()
        {
            string path = Path.GetTempFileName();
            // The lines hold a name and value with spaces around '=', a value that is not a
            // number, a line with no '=', and an unknown name.
            File.WriteAllLines(path, new[] { "DensityScale = 0.5", "SceneSeconds=soon", "", "Hdr=true", "Unknown=3" });
            Settings st = Settings.Load(path);
            File.Delete(path);
            Assert.Equal(0.5f, st.DensityScale);
            Assert.Equal(19f, st.SceneSeconds);
            Assert.True(st.Hdr);
            // The file is already deleted, so this Load finds no file and returns the defaults.
            Assert.Equal(1f, Settings.Load(path).DensityScale);
        }

        [Fact]
        public void PreviewAndConfigureStartNothing()
        {
            foreach (string[] args in new[] { new[] { "/p", "1234" }, new[] { "/c" } })
            {
                // A background thread lets the test process exit even if Main never returns; the
                // five-second Join is what fails the test.
                Thread run = new Thread(() => Program.Main(args)) { IsBackground = true };
                run.Start();
                Assert.True(run.Join(5000), string.Join(" ", args) + " started the saver");
            }
        }
    }
}
