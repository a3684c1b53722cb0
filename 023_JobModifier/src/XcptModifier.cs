/*
 * Edits an XCPT job ticket held as XML. It parses the text, writes user accounting, colour,
 * copies, sides and finishing values into the job-template-attributes element, and serializes the
 * result with tab indentation. A wrapped ticket gets every line prefixed with the PJL XCPT
 * command. Punching, stapling and folding all append enum value nodes to one shared finishings
 * element. Parse or edit failures are logged and rethrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Common;
using Contracts;
using NLog;

namespace JobModifier
{
    public class XcptModifier: IXcptModifier
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        //Stapling
        private const string stapleTopLeft = "20";
        private const string stapleTopRight = "22";
        //Edge Stitching
        private const string edgeStitchLeft = "24";
        private const string edgeStitchTop = "25";
        private const string edgeStitchRight = "26";
        //Double stapling
        private const string stapleDualLeft = "28";
        private const string stapleDualTop = "29";
        private const string stapleDualRight = "30";
        //Punching
        private const string punch2Hole = "90";
        private const string punch3Hole = "91";
        private const string punch4Hole = "92";
        private const string punchLeft = "93";
        private const string punchTop = "94";
        private const string punchRight = "95";
        private const string punch2HoleLeft = "97";
        private const string punch2HoleTop = "98";
        private const string punch2HoleRight = "99";
        private const string punch3HoleLeft = "101";
        private const string punch3HoleTop = "102";
        private const string punch3HoleRight = "103";
        private const string punch4HoleLeft = "105";
        private const string punch4HoleTop = "106";
        private const string punch4HoleRight = "107";
        //Folding
        private const string foldBiShortEdgeNSheetConcave = "113";
        //Other options
        private const string foldBiShortEdgeSingleSheetConcave = "1003";
        private const string foldCShortEdgeBottomInThirdsSingleSheetConcave = "1000";
        private const string foldZShortEdgeInThirdsSingleSheetConcave = "1001";

        /// <summary>
        /// GetXmlString replaces every occurrence of the first string with the second in the
        /// serialized text.
        /// </summary>
        private const string problematicTagEnd = "[]>";
        private const string properTagEnd = ">";

        /// <summary>
        /// A single element shared by punching, stapling and folding, so several requests
        /// accumulate values under it.
        /// </summary>
        private const string finishingsNodeName = "finishings";

        public string ModifyXcpt(XcptInJob xcpt, PrintRequest request)
        {
            try
            {
                // With no resolver, the external DTD named in the DOCTYPE is not fetched while
                // loading.
                var xmlDoc = new XmlDocument { XmlResolver = null };
                xmlDoc.LoadXml(xcpt.Xcpt);
                PerformModifications(xmlDoc, request);
                return GetXcptHeaders(xmlDoc, xcpt.Wrapped);
            }
            catch (Exception e)
            {
                // Rethrown after logging, so the exception propagates out of JobModifier.Modify.
                logger.Warn(e, $"Exception caused by modification for print request: [{request}]\n on XCPT header: \n{xcpt}");
                throw;
            }
        }

        private void PerformModifications(XmlDocument xml, PrintRequest request)
        {
            // Searches the whole document. A ticket without this element is re-serialized with no
            // changes.
            var jobTemplateAttributesNode = xml.DocumentElement?.SelectSingleNode("//job-template-attributes");
            if (jobTemplateAttributesNode == null)
            {
                return;
            }

            // Accounting fields are written for every request, whatever its finishing options.
            ApplyAccountingInfo(jobTemplateAttributesNode, request);

            var finishingOptions = request.PrintJob.FinishingOptions;

            ApplyBw(jobTemplateAttributesNode, finishingOptions.ForceBw);
            ApplyCopies(jobTemplateAttributesNode, finishingOptions.CopiesCount);
            ApplySide(jobTemplateAttributesNode, finishingOptions.Side);
            ApplyPunching(jobTemplateAttributesNode, finishingOptions.Punching);
            ApplyStapling(jobTemplateAttributesNode, finishingOptions.Stapling);
            ApplyFolding(jobTemplateAttributesNode, finishingOptions.Folding);
        }

        private void ApplyAccountingInfo(XmlNode jobTemplateAttributesNode, PrintRequest request)
        {
            // The user name fills both the accounting and originating user fields; the job id
            // becomes the account id.
            jobTemplateAttributesNode.AddOrModifyXcptNode("job-accounting-user-id", request.User.UserName, Syntax.Name, true);
            jobTemplateAttributesNode.AddOrModifyXcptNode("job-account-id", request.PrintJob.JobId.ToString(), Syntax.Name, true);
            jobTemplateAttributesNode.AddOrModifyXcptNode("job-originating-user-name", request.User.UserName, Syntax.Name, true);
        }

        private void ApplyBw(XmlNode jobTemplateAttributesNode, bool forceBw)
        {
            if (forceBw)
            {
                // Only forcing is expressed: false leaves any existing colour setting as it is.
                jobTemplateAttributesNode.AddOrModifyXcptNode("color-effects-type", "monochrome-grayscale");
            }
        }

        private void ApplyCopies(XmlNode jobTemplateAttributesNode, int? copiesCount)
        {
            if (copiesCount.HasValue)
            {
                // Null leaves the ticket's copies untouched. For example, 3 writes copies with the
                // text "3" and Integer syntax.
                jobTemplateAttributesNode.AddOrModifyXcptNode("copies", copiesCount.Value.ToString(), Syntax.Integer);
            }
        }

        private void ApplySide(XmlNode jobTemplateAttributesNode, SideFinishingOption side)
        {
            if (side == SideFinishingOption.Unset)
            {
                return;
            }

            // Any set value that IsDuplex rejects maps to one-sided, and duplex values other than
            // DuplexShortEdge map to long edge.
            var xcptSides = "one-sided";
            if (side.IsDuplex())
            {
                xcptSides = side == SideFinishingOption.DuplexShortEdge ? "two-sided-short-edge" : "two-sided-long-edge";
            }

            jobTemplateAttributesNode.AddOrModifyXcptNode("sides", xcptSides);
        }

        private void ApplyPunching(XmlNode jobTemplateAttributesNode, Punching punching)
        {
            if (punching == Punching.Unset)
            {
                return;
            }
            // Ensures the finishings element exists before searching for it.
            jobTemplateAttributesNode.AddOrModifyXcptNode(finishingsNodeName, "", Syntax.OneSetOf);
            // The leading // makes the XPath search start at the document root rather than below
            // jobTemplateAttributesNode, so it returns the first finishings element anywhere.
            var finishingsNode = jobTemplateAttributesNode.SelectSingleNode($"//{finishingsNodeName}");
            // Values without a case add nothing but leave the finishings element created above in
            // place.
            switch (punching)
            {
                case Punching.LeftTwoHoles:
                    // Each punching choice adds three codes: hole count, edge, and the combined
                    // code. For example, LeftTwoHoles adds 90, 93 and 97.
                    AddValueNodes(finishingsNode, punch2Hole, punchLeft, punch2HoleLeft);
                    break;
                case Punching.LeftThreeHoles:
                    AddValueNodes(finishingsNode, punch3Hole, punchLeft, punch3HoleLeft);
                    break;
                case Punching.LeftFourHoles:
                    AddValueNodes(finishingsNode, punch4Hole, punchLeft, punch4HoleLeft);
                    break;
                case Punching.RightTwoHoles:
                    AddValueNodes(finishingsNode, punch2Hole, punchRight, punch2HoleRight);
                    break;
                case Punching.RightThreeHoles:
                    AddValueNodes(finishingsNode, punch3Hole, punchRight, punch3HoleRight);
                    break;
                case Punching.RightFourHoles:
                    AddValueNodes(finishingsNode, punch4Hole, punchRight, punch4HoleRight);
                    break;
                case Punching.TopTwoHoles:
                    AddValueNodes(finishingsNode, punch2Hole, punchTop, punch2HoleTop);
                    break;
                case Punching.TopThreeHoles:
                    AddValueNodes(finishingsNode, punch3Hole, punchTop, punch3HoleTop);
                    break;
                case Punching.TopFourHoles:
                    AddValueNodes(finishingsNode, punch4Hole, punchTop, punch4HoleTop);
                    break;
            }
        }

        private void AddValueNodes(XmlNode parent, params string[] innerTexts)
        {
            // Codes are added in the order given, one value node each with Enum syntax.
            foreach (var innerText in innerTexts)
            {
                parent.AddOrModifyXcptNode("value", innerText, Syntax.Enum, false, true);
            }
        }

        private void ApplyStapling(XmlNode jobTemplateAttributesNode, Stapling stapling)
        {
            if (stapling == Stapling.Unset)
            {
                return;
            }
            jobTemplateAttributesNode.AddOrModifyXcptNode(finishingsNodeName, "", Syntax.OneSetOf);
            var finishingsNode = jobTemplateAttributesNode.SelectSingleNode($"//{finishingsNodeName}");
            switch (stapling)
            {
                case Stapling.TopLeftOneStaple:
                    AddValueNodes(finishingsNode, stapleTopLeft);
                    break;
                case Stapling.TopRightOneStaple:
                    AddValueNodes(finishingsNode, stapleTopRight);
                    break;
                case Stapling.TopTwoStaples:
                    // Each two-staple choice adds both an edge-stitch code and a dual-staple code
                    // for the same edge.
                    AddValueNodes(finishingsNode, edgeStitchTop, stapleDualTop);
                    break;
                case Stapling.LeftTwoStaples:
                    AddValueNodes(finishingsNode, edgeStitchLeft, stapleDualLeft);
                    break;
                case Stapling.RightTwoStaples:
                    AddValueNodes(finishingsNode, edgeStitchRight, stapleDualRight);
                    break;
            }
        }

        private void ApplyFolding(XmlNode jobTemplateAttributesNode, Folding folding)
        {
            if (folding == Folding.Unset)
            {
                return;
            }
            jobTemplateAttributesNode.AddOrModifyXcptNode(finishingsNodeName, "", Syntax.OneSetOf);
            var finishingsNode = jobTemplateAttributesNode.SelectSingleNode($"//{finishingsNodeName}");
            switch (folding)
            {
                case Folding.InHalf:
                    // Each folding choice adds a single code.
                    AddValueNodes(finishingsNode, foldBiShortEdgeSingleSheetConcave);
                    break;
                case Folding.InHalfAllTogether:
                    AddValueNodes(finishingsNode, foldBiShortEdgeNSheetConcave);
                    break;
                case Folding.Letter:
                    AddValueNodes(finishingsNode, foldCShortEdgeBottomInThirdsSingleSheetConcave);
                    break;
                case Folding.ZShaped:
                    AddValueNodes(finishingsNode, foldZShortEdgeInThirdsSingleSheetConcave);
                    break;
            }
        }

        private string GetXcptHeaders(XmlDocument xcpt, bool wrappedInPjl)
        {
            var result = GetXmlString(xcpt);
            if (wrappedInPjl)
            {
                // Multiline makes ^ match at each line start, so each line's leading indentation
                // is replaced by the PJL prefix. For example, "\t<copies>" becomes "@PJL XCPT
                // <copies>".
                var regex = new Regex("^\\s*", RegexOptions.Multiline);
                result = regex.Replace(result, "@PJL XCPT ");
            }
            // The trailing newline ends the last line, so the bytes written next start on a new
            // line.
            return result + "\n";
        }

        private string GetXmlString(XmlDocument xcpt)
        {
            // Indenting with \n line ends puts elements on separate lines, which the per-line PJL
            // prefixing relies on. UTF-8 without a BOM keeps byte-order-mark bytes out of the
            // decoded text.
            var settings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "\t",
                NewLineChars = "\n",
                Encoding = new UTF8Encoding(false)
            };
            using (var textWriter = new MemoryStream())
            {
                // The inner using disposes the writer so its output is flushed into the stream
                // before ToArray reads it.
                using (var xmlWriter = XmlWriter.Create(textWriter, settings))
                {
                    xcpt.Save(xmlWriter);
                }

                // Decoded as UTF-8 to match the writer's encoding before the tag-ending
                // replacement.
                return Encoding.UTF8.GetString(textWriter.ToArray()).Replace(problematicTagEnd, properTagEnd);
            }
        }
    }
}
