/*
 * Reads and writes any XML-serialisable object to a file. Load returns default(T), which is null
 * for classes, when the file is missing or reading fails, so callers must handle that case. Save
 * creates the target folder if needed, can keep a copy of the old file first, and then replaces
 * the file.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Sandbox.Visualisation
{
    public static class XmlFile
    {
        public static T Load<T>(string fileName)
        {
            if (!File.Exists(fileName))
            {
                return default(T);
            }

            FileStream fs = null;
            try
            {
                fs = new FileStream(fileName, FileMode.Open);

                XmlSerializer des = new XmlSerializer(typeof(T));
                var list = (T)des.Deserialize(fs);
                fs.Close();
                return list;
            }
            catch(Exception ex)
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

        public static void Save(object data, string fileName, bool makeBackup = false)
        {
            string folder = Path.GetDirectoryName(fileName);
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            if (makeBackup && File.Exists(fileName))
            {
                // For visPrefs.cfg the copy is named with the GUID's 32 hex digits, an underscore,
                // then visPrefs.cfg, in the same folder, so earlier backups are never overwritten.
                var backup = Path.Combine(
                    folder,
                    Guid.NewGuid().ToString().Replace("-","") + "_" + Path.GetFileNameWithoutExtension(fileName) + Path.GetExtension(fileName));
                File.Copy(fileName, backup);
            }

            FileStream fs = null;
            try
            {
                // FileMode.Create truncates any existing file, and the next line picks the
                // serializer from the runtime type of data.
                fs = new FileStream(fileName, FileMode.Create);
                XmlSerializer ser = new XmlSerializer(data.GetType());
                ser.Serialize(fs, data);
                fs.Close();
            }
            catch(Exception ex)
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
