using System.Drawing;
using System.IO;
using System.Resources;

namespace DRAVEVIO.Robotics.Tps.Resources {
    /// <summary>
    /// The pendant's texts and images, embedded in the program. An unknown key or name gives null.
    /// </summary>
    public class TpsResourceManager {
        private static readonly ResourceManager _strings = new ResourceManager("DRAVEVIO.Robotics.Tps.Resources.Strings", typeof(TpsResourceManager).Assembly);

        public string GetString(string key) {
            return _strings.GetString(key);
        }

        public Image GetImage(string name) {
            using (Stream stream = typeof(TpsResourceManager).Assembly.GetManifestResourceStream(name)) {
                return stream == null ? null : new Bitmap(Image.FromStream(stream));
            }
        }
    }
}
