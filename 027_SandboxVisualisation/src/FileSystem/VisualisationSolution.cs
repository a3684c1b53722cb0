/*
 * Keeps the on/off choice for each visualised method and reads it from an XML file next to the
 * entry assembly. Entries are matched by the declaring type's full name plus the bare method name.
 * AddIfNew registers a method with its visualisation switched off. GetOptions finds the entry for
 * VisualisationCore.Push, and Push throws when no entry is found.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Sandbox.Visualisation.ViewModels;
using System.Xml.Serialization;

namespace Sandbox.Visualisation.FileSystem
{
    public class MethodVisualisationOptions
    {
        /// <summary>
        /// Runtime only: Push fills this in each time the method is entered, so it is not written
        /// to the file.
        /// </summary>
        [XmlIgnore]
        public MethodBase Method { get; set; }

        public string DeclaringType { get; set; }
        public string MethodSignature { get; set; }
        public bool On { get; set; }
        
        /// <summary>
        /// Grows as focus points are hit while the program runs; XmlIgnore keeps it out of the
        /// saved file.
        /// </summary>
        [XmlIgnore]
        public List<MethodVisualisationPoint> VisPoints { get; set; } 

        public MethodVisualisationOptions()
        {
            VisPoints = new List<MethodVisualisationPoint>();
        }
    }


    public class VisualisationSolution
    {
        public List<MethodVisualisationOptions> MethodOptions { get; set; }

        public VisualisationSolution()
        {
            this.MethodOptions = new List<MethodVisualisationOptions>();
        }

        public void AddIfNew(MethodInfo method)
        {
            string declaringType = method.DeclaringType.FullName;
            // Only the name is used, not the parameter types: Sort(int[]) and Sort(List<int>) on
            // one type both give "Sort" and share one entry.
            string methodSignature = method.Name.ToString();

            if (this.MethodOptions.Any(m => m.DeclaringType == declaringType && m.MethodSignature == methodSignature))
            {
                return;
            }

            this.MethodOptions.Add(new MethodVisualisationOptions
            {
                DeclaringType = declaringType,
                MethodSignature = methodSignature,
                On = false
            });
        }

        /// <summary>
        /// Returns null when the method was never registered through AddIfNew.
        /// </summary>
        public MethodVisualisationOptions GetOptions(MethodBase method)
        {
            string declaringType = method.DeclaringType.FullName;
            string methodSignature = method.Name.ToString();

            return this.MethodOptions.FirstOrDefault(m => m.DeclaringType == declaringType && m.MethodSignature == methodSignature);
        }

        public static string Filepath
        {
            get
            {
                // The result is always a file named visPrefs.cfg in the entry assembly's folder.
                return Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), "visPrefs.cfg");
            }
        }

        public static VisualisationSolution Load()
        {
            var visSolution = XmlFile.Load<VisualisationSolution>(Filepath);

            // XmlFile.Load gives null when the file is missing or can't be read, so a first run
            // starts with an empty list.
            return visSolution ?? new VisualisationSolution();
        }

        public void Save()
        {
        }
    }
}
