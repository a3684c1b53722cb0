/*
 * Records PostScript edits that put the vendor user code and the current local time, formatted
 * yyyyMMddHHmm, into the setuserinfo call and the /UserCode entry before "%%BeginResource".
 * Nothing is recorded when the request has no user code.
 */
using Contracts;
using System;
using System.Collections.Generic;

namespace JobModifier
{
    public class RicohPsModifications : IHeaderModificationGroup
    {
        public List<HeaderModification> Modifications { get; }
        public string InsertionLinePrefix => "%%BeginResource";

        public RicohPsModifications(PrintRequest request)
        {
            Modifications = new List<HeaderModification>();

            var userCode = request.PrintJob.VendorSpecifics?.RicohUserCode;
            if (userCode == null)
                return;
            var time = DateTime.Now.ToString("yyyyMMddHHmm");
            Modifications.Replace("^\\s+\\(.*\\{setuserinfo\\} stopped", $" () ({userCode}) ({time}) {{setuserinfo}} stopped", true);
            Modifications.Replace("^\\s*/UserCode",  $"/UserCode ({userCode})", false);
        }
    }
}
