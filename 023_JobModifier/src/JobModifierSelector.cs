/*
 * Picks the modifier type for a factory call from its two arguments. 3D requests are checked
 * first, then PDF jobs, then jobs whose finishing options need stream parsing; everything else
 * gets the XCPT/PJL JobModifier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Castle.Facilities.TypedFactory;
using Contracts;
using NLog;

namespace JobModifier
{
    public class JobModifierSelector: DefaultTypedFactoryComponentSelector
    {
        private readonly List<JobLanguage> parserSupportedLanguagesForModification = new List<JobLanguage> {JobLanguage.PclXl, JobLanguage.Xps, JobLanguage.PostScript, JobLanguage.PclXlRoamDocuments, JobLanguage.Spl};

        protected override Type GetComponentType(MethodInfo method, object[] arguments)
        {
            // Any other argument count falls back to Windsor's default selection.
            if (arguments.Length == 2)
            {
                if (arguments[0] is PrintRequest3D)
                {
                    return typeof(JobModifier3D);
                }

                if (arguments[0] is PrintRequest printRequest)
                {
                    var job = arguments[1] as Job;
                    var jobLanguages = job?.Info.JobLanguages;

                    if (jobLanguages.Contains(JobLanguage.Pdf))
                    {
                        return typeof(PdfJobModifier);
                    }
                    // All three conditions must hold: a relevant finishing option, at least one
                    // language from the list above, and a parsable job. For example, an Xps job
                    // with only CopiesCount set picks PclXpsJobModifier, while one with only
                    // Stapling set falls through to JobModifier.
                    if (PclXpsModificationNeeded(printRequest)&& jobLanguages.Intersect(parserSupportedLanguagesForModification).Any() && job.Info.IsParsable)
                    {
                        return typeof(PclXpsJobModifier);
                    }

                    return typeof(JobModifier);
                }
            }

            return base.GetComponentType(method, arguments);
        }

        private bool PclXpsModificationNeeded(PrintRequest printRequest)
        {
            var finishingOptions = printRequest.PrintJob.FinishingOptions;
            // True when any of ForceBw, Side, Watermark or CopiesCount is set. Punching, stapling
            // and folding are not checked here.
            return !(!finishingOptions.ForceBw &&
                finishingOptions.Side == SideFinishingOption.Unset &&
                finishingOptions.Watermark == null &&
                finishingOptions.CopiesCount == null);
        }
    }
}
