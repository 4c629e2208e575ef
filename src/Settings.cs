using System.Globalization;
using System.IO;

namespace HoppySaver
{
    // ---- settings: Name=value lines in HoppySaver.ini beside the program ----
    internal class Settings
    {
        public float DensityScale = 1f;
        public float SceneSeconds = 19f;   // one whole quilt cycle
        public bool Hdr;                   // draw the HDR10 PQ signal instead of SDR

        // a missing file, an unknown line or a value that does not parse keeps the default
        public static Settings Load(string path)
        {
            Settings st = new Settings();
            if (!File.Exists(path)) return st;
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string name = line.Substring(0, eq).Trim(), val = line.Substring(eq + 1).Trim();
                float f;
                bool b;
                bool isNum = float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out f);
                if (name == "DensityScale" && isNum) st.DensityScale = f;
                else if (name == "SceneSeconds" && isNum) st.SceneSeconds = f;
                else if (name == "Hdr" && bool.TryParse(val, out b)) st.Hdr = b;
            }
            return st;
        }
    }
}
