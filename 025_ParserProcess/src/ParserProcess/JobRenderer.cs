/*
 * Feeds a print job read from an input stream into a native parser through ParserApi. It then
 * either renders a one-page preview image to the job store or writes the detected printing
 * languages and page properties as ASCII lines to an output stream. Render drives the sequence:
 * Initialize creates the parser handle and sets its parameters, the read loop pushes buffered
 * chunks, Flush finishes a job that is still open, and then the results are written. Native static
 * data is freed at the end of every Render, while the parser handle and both streams are released
 * only by Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Contracts;
using NLog;
using Parser;

namespace ParserProcess
{
    internal class JobRenderer : IDisposable
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Native parser handle assigned by Initialize and reset to zero by Dispose after closing,
        /// which is how a second Dispose avoids closing it again.
        /// </summary>
        private IntPtr parserHandle;
        /// <summary>
        /// Page limit passed to the parser in preview mode only.
        /// </summary>
        private const uint pageCountLimit = 1;

        private readonly Stream input;
        private readonly Options options;
        private readonly StreamWriter output;

        /// <summary>
        /// Used both as the chunk size for reading input in Render and as the buffer size of the
        /// output writer.
        /// </summary>
        private const int bufferSize = 4096;

        /// <summary>
        /// Serves both as the output device name and as the extension of the preview file, giving a
        /// path of the form JobStorePath/JobId.png.
        /// </summary>
        private const string previewFormat = "png";

        public JobRenderer(Stream input, Stream output, Options options)
        {
            this.input = input;
            // ASCII encoding with AutoFlush, so each written line reaches the output stream
            // immediately instead of waiting for the buffer to fill or for Dispose.
            this.output = new StreamWriter(output, Encoding.ASCII, JobRenderer.bufferSize) { AutoFlush = true };
            this.options = options;
        }

        public bool Render()
        {
            try
            {
                logger.Debug("Starting job rendering.");

                if (!this.Initialize())
                {
                    return false;
                }

                var buffer = new byte[JobRenderer.bufferSize];
                int bytesRead;
                var parserReturnCode = ParserReturnCode.Continue;
                // Reading continues while the parser answers Continue. The loop ends when input is
                // exhausted (Read returns 0) or when the parser returns any other code, and error
                // codes leave Render at once with false.
                while (parserReturnCode == ParserReturnCode.Continue && (bytesRead = this.input.Read(buffer, 0, JobRenderer.bufferSize)) > 0)
                {
                    parserReturnCode = this.ProcessData(buffer, bytesRead);
                    if (ParserApi.IsParserErrorCode(parserReturnCode))
                    {
                        return false;          
                    }
                }

                // Only a parser that still expects data after the input ran out is flushed; a
                // parser that already stopped with its own code is not.
                if (parserReturnCode == ParserReturnCode.Continue)
                {
                    this.Flush();
                }               

                if (!options.IsPreviewMode) // we don't need this data in preview mode
                {
                    this.WriteJobLanguages();
                    this.WriteJobPages();
                }

                logger.Debug("Job rendering has finished.");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to render job.");
                return false;
            }
            finally
            {
                // Runs on success, failure and exception alike; its own errors are logged and
                // swallowed, so they cannot change the result of Render.
                FreeCairoStaticSharedMemory();
            }

            return true;
        }

        /// <summary>
        /// Only the first bufferLength bytes of the buffer are valid, since the last Read may fill
        /// it only partly.
        /// </summary>
        private ParserReturnCode ProcessData(byte[] buffer, int bufferLength)
        {
            var parserReturnCode = ParserApi.ProcessData(this.parserHandle, buffer, bufferLength);
            if (ParserApi.IsParserErrorCode(parserReturnCode))
            {
                logger.Error($"Parser failed processing data with error [{parserReturnCode}].");
            }

            return parserReturnCode;
        }

        private bool Initialize()
        {
            ParserReturnCode parserErrorCode;
            this.parserHandle = ParserApi.ParserInit(ParserApi.FontPath, null, out parserErrorCode);
            // Any code ordered below Continue counts as an initialization failure. The handle is
            // stored even then, so Dispose can still close it if it is nonzero.
            if (parserErrorCode < ParserReturnCode.Continue)
            {
                logger.Error($"Failed to initialize Parser with error [{parserErrorCode}].");
                return false;
            }

            // Each group's result is combined with &=, so later settings are still attempted after
            // an earlier one fails, while the && chains inside a group stop at their first
            // failure. The method returns true only if every attempted call succeeded.
            var ret = true;
            if (this.options.IsPreviewMode)
            {
                // set output device for preview
                var outputFile = Path.Combine(this.options.JobStorePath, $"{this.options.JobId}.{JobRenderer.previewFormat}");
                // outfile is set only if the preview device was accepted.
                ret &= this.SetOutputDevice(JobRenderer.previewFormat) &&
                    this.SetParam("outfile", outputFile, ParserParamType.JobSpecific);
                ret &= this.SetPageLimit();
                ret &= this.SetParam("dpi", this.options.RenderingResolution.ToString());
            }
            else
            {
                // set output device for job rendering
                ret &= this.SetOutputDevice("none"); // to set parser_set_output_device
                // A resolution of 0 turns rendering off instead of setting a DPI; for example, 300
                // sets dpi to "300".
                ret &= (this.options.RenderingResolution == 0) ? this.SetParam("render", "0") : this.SetParam("dpi", this.options.RenderingResolution.ToString());
                ret &= this.SetParam("cmykicc", "EuroscaleCoated.icc")
                       && this.SetParam("vectorrendering", "0")
                       && this.SetParam("rasterresampling", "0"); // lower DPI should not affect color values
            }

            if (this.options.IsRenderedViaGhostScript)
            {
                logger.Info($"Job is being rendered by [{ParserApi.GetGhostScritpInfo()}].");

                // this is required for printing via Ghostscript, otherwise it fails:
                //  eOps() PostScript Error: !!! SEMI-CRITICAL ERROR: eOps() conditions CON throw !!!  <psz_READTOKEN_2>
                ret &= this.SetParam("ps1", "1", ParserParamType.Ghostscript)
                       && this.SetParam("pdf1", "1", ParserParamType.Ghostscript);
            }

            logger.Debug($"Forcing BW rendering [{this.options.EnableGrayscaleRendering}].");
            // Applied in both preview and job rendering mode.
            ret &= this.SetParam("rendergrayscale", this.options.EnableGrayscaleRendering ? "1" : "0");

            return ret;
        }

        private bool SetOutputDevice(string outputFormat)
        {
            if (!ParserApi.SetOutputDevice(this.parserHandle, outputFormat))
            {
                logger.Error("Failed to set output device.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Settings go to the job-specific section by default; only the Ghostscript flags name
        /// another section.
        /// </summary>
        private bool SetParam(string name, string value, ParserParamType type = ParserParamType.JobSpecific)
        {
            logger.Trace($"Setting parser parameter [{name}] to [{value}] in section [{type}].");
            if (!ParserApi.SetParam(this.parserHandle, type, name, value))
            {
                logger.Error($"Failed to set [{name}] to [{value}] in section [{type}].");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Converts a native false into a logged error, so Initialize can fold the result into its
        /// overall success flag.
        /// </summary>
        private bool SetPageLimit()
        {
            if (!ParserApi.SetPageLimit(this.parserHandle, JobRenderer.pageCountLimit))
            {
                logger.Error($"Failed to set page limit.");
                return false;
            }

            return true;
        }

        private void Flush()
        {
            ParserApi.FlushData(this.parserHandle);
        }

        private void WriteJobLanguages()
        {
            logger.Debug("Getting parsed job languages.");

            // Language indices are cast directly to JobLanguage, so the enum's order must match
            // the native index order.
            var languagesCount = ParserApi.GetPrintingLanguagesCount(this.parserHandle);

            var languages = new List<JobLanguage>();
            for (var i = 0; i < languagesCount; i++)
            {
                bool isValid;
                double proability;
                // The probability is only logged; validity alone decides whether a language is
                // reported.
                ParserApi.GetPrintingLanguageInfo(this.parserHandle, i, out isValid, out proability);
                if (isValid)
                {
                    logger.Trace($"Found job language [{(JobLanguage)i}({proability})].");
                    languages.Add((JobLanguage)i);
                }
            }

            // Writes a single line: the label followed directly by the valid enum names separated
            // by spaces, with no space after the colon. When no language is valid, only the label
            // is written.
            this.output.WriteLine("Printing Languages:" + string.Join(" ", languages));
        }

        private void WriteJobPages()
        {
            // One PageProperties instance is refilled by each native call, so each page must be
            // written out before the next call overwrites it.
            var pageProperties = new PageProperties();
            
            var pageProps = ParserApi.GetFirstPageProperties(this.parserHandle, pageProperties);
            // The native iterator returns IntPtr.Zero after the last page, and each step passes
            // the previous pointer back in to get the next page.
            while (pageProps != IntPtr.Zero)
            {
                logger.Trace($"Page=[{pageProperties}].");

                // Written through the object's ToString, one line per page.
                this.output.WriteLine(pageProperties);

                pageProps = ParserApi.GetNextPageProperties(this.parserHandle, pageProps, pageProperties);
            }
        }

        private void FreeCairoStaticSharedMemory()
        {
            try
            {
                logger.Debug("Freeing static data memory at the end of rendering.");

                ParserApi.FreeStaticSharedData();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to free static data memory at the end of rendering.");
            }
        }

        #region IDisposable member

        /// <summary>
        /// Disposing the writer also disposes the output stream it wraps. The handle is zeroed
        /// after closing, so a repeated Dispose skips ParserClose.
        /// </summary>
        public void Dispose()
        {
            this.input?.Dispose();
            this.output?.Dispose();

            if (this.parserHandle == IntPtr.Zero)
            {
                return;
            }

            ParserApi.ParserClose(this.parserHandle);
            this.parserHandle = IntPtr.Zero;
        }

        #endregion
    }
}
