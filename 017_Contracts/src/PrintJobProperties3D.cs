/*
 * Properties of a 3D job: printer type, print duration in minutes and the materials used.
 * JobTicket3D carries them, and ToString joins the materials for logs.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Contracts
{
    public class PrintJobProperties3D
    {
        public readonly PrinterType PrinterType;
        /// <summary>
        /// In JSON the duration is "PrintDurationInMins" and the list is "Material", so these names
        /// must match the payload.
        /// </summary>
        [JsonProperty("PrintDurationInMins")]
        public readonly int PrintDurationInMinutes;
        [JsonProperty("Material")]
        public readonly List<Material> Materials;

        public PrintJobProperties3D(PrinterType printerType, int printDurationInMinutes, List<Material> materials)
        {
            PrinterType = printerType;
            PrintDurationInMinutes = printDurationInMinutes;
            Materials = materials;
        }

        public override string ToString()
        {
            return string.Format(
                "PrinterType=[{0}], PrintDurationInMinutes=[{1}], Materials=[{2}]",
                PrinterType,
                PrintDurationInMinutes,
                string.Join(", ", Materials));
        }
    }
}
