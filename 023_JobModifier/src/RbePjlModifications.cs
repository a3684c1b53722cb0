/*
 * Turns each find/replace pair in the request's finishing options into a header edit whose pattern
 * is any text followed by the regex-escaped find string. These edits are recorded in
 * Modifications, which is inserted before the "@PJL ENTER" line.
 */
using System.Collections.Generic;
using Contracts;
using System.Text.RegularExpressions;

namespace JobModifier
{
    class RbePjlModifications : IHeaderModificationGroup
    {
        public List<HeaderModification> Modifications { get; }
        public string InsertionLinePrefix => "@PJL ENTER";

        public RbePjlModifications(PrintRequest request)
        {
            Modifications = new List<HeaderModification>();

            foreach (var pjlReplace in request.PrintJob.FinishingOptions.PjlReplace)
            {
                // A null Find escapes to an empty string, so the pattern becomes ".*".
                Modifications.Replace($".*{Regex.Escape(pjlReplace.Find ?? string.Empty)}", pjlReplace.Replace, true);
            }
        }
    }
}
