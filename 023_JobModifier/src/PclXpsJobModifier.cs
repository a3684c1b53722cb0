/*
 * Modifies print jobs by running the data through a native parser with rendering switched off, and
 * the parser hands back the modified output through a callback. Initialize sets up the parser and
 * applies the finishing options before the base initialization runs. WriteOutput feeds each job
 * buffer to ProcessData, and the parser calls WriteModifiedBuffer with the modified bytes, which
 * go on to writeOutput. The parser handle and the GCHandle to this instance live from Initialize
 * until Dispose.
 */
namespace JobModifier
{
    using System;
    using System.IO;
    using Contracts;
    using NLog;
    using Parser;
    using Configuration;
    using global::JobModifier;
    using System.Runtime.InteropServices;

    internal class PclXpsJobModifier : JobModifier
    {
        private IntPtr parserHandle = IntPtr.Zero;
        /// <summary>
        /// Normal handle to this instance. Its IntPtr is passed to the parser as the callback
        /// context, and Dispose frees it.
        /// </summary>
        private GCHandle instanceHandle;
        /// <summary>
        /// Kept in a field so the delegate behind the native function pointer is not garbage
        /// collected while the parser can still call it.
        /// </summary>
        private ParserApi.ModDeviceFilterCallback callback;

        public PclXpsJobModifier(IDeliveryConfiguration deliveryConfiguration, IHeaderModifier headerModifier, IXcptModifier xcptModifier)
            : base(deliveryConfiguration, headerModifier, xcptModifier)
        {
        }

        protected override Stream Initialize(Stream jobData)
        {
            this.instanceHandle = GCHandle.Alloc(this);

            logger.Info($"Initializing Parser for modification version [{ParserApi.GetParserVersion()}], font path [{ParserApi.FontPath}].");
            var parserReturnCode = ParserReturnCode.PARSER_OK;
            // The handle is stored before the return code is checked, so if a non-zero handle
            // comes back with an error, Dispose still closes it.
            this.parserHandle = ParserApi.ParserInit(ParserApi.FontPath, null, out parserReturnCode);
            if (parserReturnCode != ParserReturnCode.PARSER_OK)
            {
                throw new ApplicationException($"Failed to initialize Parser with error [{parserReturnCode}].");
            }

            if (!ParserApi.SetOutputDevice(this.parserHandle, "none"))
            {
                throw new ApplicationException("Failed to set output device.");
            }

            // This is an Engine-level parameter, unlike the Modify-level parameters set through
            // SetParam.
            if (!ParserApi.SetParam(this.parserHandle, ParserParamType.Engine, "render", "0"))
            {
                throw new ApplicationException("Failed to turn the rendering off.");
            }

            if (!ParserApi.SetMode(this.parserHandle, false, true))
            {
                throw new ApplicationException("Failed to initialize Parser for modification.");
            }

            this.callback = this.WriteModifiedBuffer;
            var pointerToCallback = Marshal.GetFunctionPointerForDelegate(this.callback);

            if (!ParserApi.SetModifierStreamCallback(this.parserHandle, pointerToCallback, GCHandle.ToIntPtr(this.instanceHandle)))
            {
                throw new ApplicationException("Failed to set modification callback.");
            }

            // The finishing options are set after the callback is registered and before
            // base.Initialize runs.
            this.SetFinishingOptinos(this.request.PrintJob.FinishingOptions);

            return base.Initialize(jobData);
        }

        private void SetFinishingOptinos(FinishingOptions finishingOptions)
        {
            if (finishingOptions.Side.IsSimplex())
            {
                this.SetFinishingOption("duplex", "off");
            }
            else if (finishingOptions.Side.IsDuplex())
            {
                // Short-edge duplex maps to horizontal and any other duplex side to vertical. A
                // side that is neither simplex nor duplex sets no duplex option.
                this.SetFinishingOption("duplex", finishingOptions.Side == SideFinishingOption.DuplexShortEdge ? "horizontal" : "vertical");
            }

            if (finishingOptions.ForceBw)
            {
                this.SetFinishingOption("colorspace", "grayscale");
            }

            if (finishingOptions.Watermark != null)
            {
                this.SetWatermark(finishingOptions.Watermark);
            }

            if (finishingOptions.CopiesCount.HasValue)
            {
                // A count of 3 is sent as the string "3".
                this.SetFinishingOption("copies", $"{finishingOptions.CopiesCount}");
            }
        }

        /// <summary>
        /// Called by the parser with modified output, and the native buffer is copied into a
        /// managed array before writeOutput. Exceptions are logged, with a memory dump when
        /// DumpMemoryOnCrash is set, and reported to the parser as false instead of propagating
        /// into native code.
        /// </summary>
        private bool WriteModifiedBuffer(IntPtr ptrBuffer, uint bufferLength, IntPtr parserInstanceHandle)
        {
            try
            {
                var buffer = new byte[bufferLength];
                Marshal.Copy(ptrBuffer, buffer, 0, buffer.Length);

                this.writeOutput(buffer);

                return true;
            }
            catch (Exception exc)
            {
                logger.ErrorWithDump(exc, "Failed to print modified data buffer.", this.deliveryConfiguration.DumpMemoryOnCrash);
                return false;
            }
        }

        private void SetFinishingOption(string finishingOption, string value)
        {
            logger.Info($"Setting finishing option [{finishingOption}] to [{value}].");
            this.SetParam(finishingOption, value);
        }

        private void SetParam(string name, string value)
        {
            if (!ParserApi.SetParam(this.parserHandle, ParserParamType.Modify, name, value))
            {
                throw new ApplicationException($"Failed to set modification parameter [{name}] value [{value}].");
            }
        }

        private void SetWatermark(Watermark watermark)
        {
            logger.Info($"Setting watermark [{watermark}].");

            // The watermark type is set to text before its text attributes are set.
            this.SetParam("watermark", "text");
            this.SetParam("watermark.text.string", watermark.Text);
            // Drops the first character of Color, so "#FF0000" becomes "FF0000". Color needs at
            // least one character.
            this.SetParam("watermark.text.color", watermark.Color.Substring(1));
            this.SetParam("watermark.text.fontsize", $"{watermark.FontSize}");
            this.SetParam("watermark.text.align", watermark.Position.ToParserParameter());
            this.SetParam("watermark.text.rotation", $"{watermark.Rotation}");
        }

        protected override void WriteOutput(byte[] buffer)
        {
            // Any return code other than PARSER_EVENT is treated as a failure.
            var code = ParserApi.ProcessData(this.parserHandle, buffer, buffer.Length);
            if (code != ParserReturnCode.PARSER_EVENT)
            {
                throw new ApplicationException($"Failed to process data in Parser. Error: [{code}].");
            }
        }

        public override void Flush()
        {
            // The parser is flushed before the base class flushes.
            ParserApi.FlushData(this.parserHandle);
            base.Flush();
        }

        public override void Dispose()
        {
            // Both steps are guarded, so a second Dispose call does nothing.
            if (this.instanceHandle.IsAllocated)
            {
                this.instanceHandle.Free();
            }

            if (this.parserHandle == IntPtr.Zero)
            {
                return;
            }

            logger.Debug("Closing Parser.");

            ParserApi.ParserClose(this.parserHandle);
            this.parserHandle = IntPtr.Zero;
        }
    }
}
