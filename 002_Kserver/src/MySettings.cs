/*
 * Stores the server settings as XML in settings.xml, inside the per-user application data folder
 * after Util.Remove_Dir_Version has processed that path. Load returns the deserialized object, or
 * logs the problem and returns a new default instance when the file is missing or unreadable. save
 * writes a temporary file first and then swaps it in, keeping the previous file as
 * settings.xml.bak.
 */
namespace K_server
{
    using System.IO;
    using System.Text;
    using System.Windows.Forms;
    using System.Xml;
    using System.Xml.Serialization;

    using common;

    public class MySettings {
        public ushort   port = 0;
        public string   ip = "";
        public string   workdir = "";
        public string   lsdyna = "";
        public string   lsoptions = "";
        public string   password = "";
        public bool     min_to_tray;

        public static MySettings   Load()
        {
            string  fname = Path.Combine(Util.Remove_Dir_Version(Application.UserAppDataPath), "settings.xml");
            if (File.Exists(fname)) {
                K_server.Instance.Log("reading settings from '" + fname + "'...");
                XmlSerializer deserializer = new XmlSerializer(typeof(MySettings));
                try {
                    using (XmlTextReader reader = new XmlTextReader(fname)) {
                        return (MySettings)deserializer.Deserialize(reader);
                    }
                }
                catch (System.Exception ex) {
                    K_server.Instance.Log("ERROR: unable to read '" + fname + "', msg=" + ex);
                }
            }
            return new MySettings();
        }

        public void    save()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(MySettings));
            string  parent = Application.UserAppDataPath;
            parent = Util.Remove_Dir_Version(parent);
            if (!Directory.Exists(parent)) {
                Directory.CreateDirectory(parent);
            }

            string  fname = Path.Combine(parent, "settings.xml");
            string  temp = Path.Combine(parent, "settings.tmp.xml");
            string  bak = Path.Combine(parent, "settings.xml.bak");

            // The whole document goes to settings.tmp.xml first, so an exception during
            // serialization leaves settings.xml untouched.
            using (XmlTextWriter writer = new XmlTextWriter(temp, Encoding.UTF8)) {
                writer.Formatting = Formatting.Indented;
                serializer.Serialize(writer, this);
            }

            // File.Replace needs the destination to exist, so the first save moves the temporary
            // file into place instead.
            if (File.Exists(fname)) {
                File.Replace(temp, fname, bak);
            }
            else {
                File.Move(temp, fname);
            }
        }

    };

};
