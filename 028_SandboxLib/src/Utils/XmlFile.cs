using System;
using System.IO;
using System.Xml.Serialization;

namespace SandboxLib.Utils
{
    public static class XmlFile
    {
        /// <summary>
        /// uses Xml serialisation to load down, extraTypes can actually be null - just easier to inline in code for now
        /// </summary>
        public static T Load<T>(string fileName, Type[] extraTypes = null)
        {
            // A missing file gives default(T), the same as a failed parse, so callers cannot tell
            // the two apart.
            if (!File.Exists(fileName))
                return default(T);

            FileStream fs = null;
            try
            {
                fs = new FileStream(fileName, FileMode.Open);
                XmlSerializer xs = new XmlSerializer(typeof(T), extraTypes);
                T data = (T)xs.Deserialize(fs);
                fs.Close();
                return data;
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
            return default(T);
        }

        /// <summary>
        /// uses Xml serialisation to save down, extraTypes can actually be null - just easier to inline in code for now
        /// </summary>
        public static void Save(object data, string fileName, bool makeBackup = false, Type[] extraTypes = null)
        {
            string folder = Path.GetDirectoryName(fileName);
            DirectoryExt.Create(folder);
            if (makeBackup && File.Exists(fileName))
            {
                // A GUID prefix makes each backup name unique, so repeated saves never overwrite
                // an earlier backup.
                string bckFilePath = Path.Combine(folder, Guid.NewGuid().ToString().Replace("-", "") + "_" + Path.GetFileNameWithoutExtension(fileName) + Path.GetExtension(fileName));
                File.Copy(fileName, bckFilePath);
            }

            FileStream fs = null;
            try
            {
                // FileMode.Create truncates the file before serialising, so a failure part-way can
                // leave it partial or empty; any exception is swallowed.
                fs = new FileStream(fileName, FileMode.Create);
                XmlSerializer xs = new XmlSerializer(data.GetType(), extraTypes);
                xs.Serialize(fs, data);
                fs.Close();
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
        }
    }
}
