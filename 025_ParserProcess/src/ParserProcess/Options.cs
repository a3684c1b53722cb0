/*
 * Holds the command-line settings for one parser run and builds them from the argument array. Four
 * arguments select job rendering mode, and six select preview mode with a job ID and a store path.
 * All settings are readonly fields, set once by the private constructor.
 */
using System;

namespace ParserProcess
{
    internal class Options
    {
        public readonly Guid ActivityId;

        // preview options
        public readonly bool IsPreviewMode;
        public readonly int RenderingResolution;
        public readonly bool IsRenderedViaGhostScript;
        public readonly bool EnableGrayscaleRendering;
        /// <summary>
        /// JobId and JobStorePath stay null unless preview mode was selected by passing six
        /// arguments.
        /// </summary>
        public readonly Guid? JobId;
        public readonly string JobStorePath;

        private Options(Guid activityId, bool isPreviewMode, int renderingResolution, bool isRenderedViaGhostScript, bool enableGrayscaleRendering = false, Guid? jobId = null, string jobStorePath = null)
        {
            this.ActivityId = activityId;
            this.IsPreviewMode = isPreviewMode;
            this.RenderingResolution = renderingResolution;
            this.IsRenderedViaGhostScript = isRenderedViaGhostScript;
            this.EnableGrayscaleRendering = enableGrayscaleRendering;
            this.JobId = jobId;
            this.JobStorePath = jobStorePath;
        }

        /// <summary>
        /// Throws ArgumentException for a wrong argument count or an unparsable GUID or resolution.
        /// bool.Parse throws FormatException for anything other than true or false, ignoring case.
        /// Every argument except the first is trimmed before parsing.
        /// </summary>
        public static Options Parse(string[] args)
        {
            // preview parameters:
            // <activityId> <resolution> <isGhostScript> <isGrayscaleRendering> <jobId> <path\to\shared\store>
            if (args.Length != 4 && args.Length != 6)
            {
                throw new ArgumentException($"Incorrect count of arguments [{args.Length}].");
            }

            Guid activityId;
            if (!Guid.TryParse(args[0], out activityId))
            {
                throw new ArgumentException($"Failed to parse activity ID [{args[0]}].");
            }

            int renderingResolution;
            if (!int.TryParse(args[1].Trim(), out renderingResolution))
            {
                throw new ArgumentException($"Failed to parse rendering resolution [{args[1]}].");
            }

            var isRenderedViaGhostScript = bool.Parse(args[2].Trim());
            var enableGrayscaleRendering = bool.Parse(args[3].Trim());
            // For example, the arguments id, 300, false, true yield job rendering at 300 dpi with
            // grayscale on and no Ghostscript.
            if (args.Length == 4)
            {
                return new Options(activityId, false, renderingResolution, isRenderedViaGhostScript, enableGrayscaleRendering);
            }

            Guid jobId;
            if (!Guid.TryParse(args[4].Trim(), out jobId))
            {
                throw new ArgumentException($"Failed to parse job guid [{args[4]}].");
            }

            // The path is not checked here; JobRenderer combines it with the job ID to name the
            // preview file.
            var jobStorePath = args[5].Trim();
            return new Options(activityId, true, renderingResolution, isRenderedViaGhostScript, enableGrayscaleRendering, jobId, jobStorePath);
        }
    }
}
