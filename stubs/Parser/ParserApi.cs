// Stand-in for the native page-description-language parser engine and its binding (not in the
// repo, not served). It renders nothing: it tells a job's languages from the header, counts the
// pages a PostScript or PDF job marks, writes a blank white first page as the preview, and in
// modification mode passes the job through unchanged.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Contracts;

namespace Parser
{
    /// <summary>Errors order below Continue; PARSER_OK is Continue.</summary>
    public enum ParserReturnCode
    {
        PARSER_ERROR = -1,
        PARSER_OK = 0,
        Continue = PARSER_OK,
        PARSER_EVENT = 1
    }

    public enum ParserParamType
    {
        Engine,
        JobSpecific,
        Modify,
        Ghostscript
    }

    public class PageProperties
    {
        public int PageNumber;

        public override string ToString() => $"Page {PageNumber}";
    }

    public static class ParserApi
    {
        public delegate bool ModDeviceFilterCallback(IntPtr buffer, uint length, IntPtr context);

        class Instance
        {
            public string Device = "none";
            public bool Modification;
            public ModDeviceFilterCallback Callback;
            public IntPtr Context;
            public readonly Dictionary<string, string> Parameters = new Dictionary<string, string>();
            public readonly MemoryStream Data = new MemoryStream();
            public string Text => Encoding.ASCII.GetString(Data.GetBuffer(), 0, (int)Data.Length);
        }

        static Instance Get(IntPtr handle) => (Instance)GCHandle.FromIntPtr(handle).Target;

        public static string FontPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fonts");

        public static string GetParserVersion() => "stand-in 1.0";

        public static string GetGhostScritpInfo() => "no Ghostscript (stand-in)";

        public static IntPtr ParserInit(string fontPath, string licence, out ParserReturnCode returnCode)
        {
            returnCode = ParserReturnCode.PARSER_OK;
            return GCHandle.ToIntPtr(GCHandle.Alloc(new Instance()));
        }

        public static bool SetOutputDevice(IntPtr handle, string device)
        {
            Get(handle).Device = device;
            return device == "none" || device == "png";
        }

        public static bool SetParam(IntPtr handle, ParserParamType type, string name, string value)
        {
            Get(handle).Parameters[name] = value;
            return true;
        }

        public static bool SetMode(IntPtr handle, bool analysis, bool modification)
        {
            Get(handle).Modification = modification;
            return true;
        }

        public static bool SetModifierStreamCallback(IntPtr handle, IntPtr callback, IntPtr context)
        {
            var instance = Get(handle);
            instance.Callback = Marshal.GetDelegateForFunctionPointer<ModDeviceFilterCallback>(callback);
            instance.Context = context;
            return true;
        }

        public static bool SetPageLimit(IntPtr handle, uint pageLimit) => true;

        public static ParserReturnCode ProcessData(IntPtr handle, byte[] buffer, int length)
        {
            var instance = Get(handle);
            if (!instance.Modification)
            {
                instance.Data.Write(buffer, 0, length);
                return ParserReturnCode.Continue;
            }
            var chunk = Marshal.AllocHGlobal(length);
            try
            {
                Marshal.Copy(buffer, 0, chunk, length);
                return instance.Callback(chunk, (uint)length, instance.Context) ? ParserReturnCode.PARSER_EVENT : ParserReturnCode.PARSER_ERROR;
            }
            finally
            {
                Marshal.FreeHGlobal(chunk);
            }
        }

        /// <summary>
        /// Ends the job; with the png device the first page is written to the outfile parameter,
        /// white, A4 at the dpi parameter.
        /// </summary>
        public static ParserReturnCode FlushData(IntPtr handle)
        {
            var instance = Get(handle);
            if (instance.Device != "png")
                return ParserReturnCode.PARSER_OK;
            var dpi = instance.Parameters.TryGetValue("dpi", out var value) ? int.Parse(value) : 72;
            using (var page = new Bitmap((int)Math.Round(8.27 * dpi), (int)Math.Round(11.69 * dpi)))
            {
                using (var graphics = Graphics.FromImage(page))
                    graphics.Clear(Color.White);
                page.Save(instance.Parameters["outfile"], ImageFormat.Png);
            }
            return ParserReturnCode.PARSER_OK;
        }

        public static bool IsParserErrorCode(ParserReturnCode returnCode) => returnCode < ParserReturnCode.Continue;

        public static int GetPrintingLanguagesCount(IntPtr handle) => Enum.GetValues(typeof(JobLanguage)).Length;

        public static void GetPrintingLanguageInfo(IntPtr handle, int index, out bool isValid, out double probability)
        {
            var header = Get(handle).Text;
            header = header.Substring(0, Math.Min(header.Length, 65536));
            string[] marks;
            switch ((JobLanguage)index)
            {
                case JobLanguage.Pjl: marks = new[] { "@PJL" }; break;
                case JobLanguage.PostScript: marks = new[] { "%!PS", "ENTER LANGUAGE=POSTSCRIPT" }; break;
                case JobLanguage.Pdf: marks = new[] { "%PDF-", "ENTER LANGUAGE=PDF" }; break;
                case JobLanguage.PclXl: marks = new[] { ") HP-PCL XL", "ENTER LANGUAGE=PCLXL" }; break;
                case JobLanguage.Xpif: marks = new[] { "<xpif" }; break;
                default: marks = new string[0]; break;
            }
            isValid = marks.Any(mark => header.IndexOf(mark, StringComparison.OrdinalIgnoreCase) >= 0);
            probability = isValid ? 1 : 0;
        }

        /// <summary>
        /// Pages are counted from PostScript "%%Page:" comments and PDF page objects.
        /// </summary>
        public static IntPtr GetFirstPageProperties(IntPtr handle, PageProperties properties)
        {
            return GetNextPageProperties(handle, IntPtr.Zero, properties);
        }

        public static IntPtr GetNextPageProperties(IntPtr handle, IntPtr previous, PageProperties properties)
        {
            var text = Get(handle).Text;
            var pages = Regex.Matches(text, @"^%%Page:", RegexOptions.Multiline).Count + Regex.Matches(text, @"/Type\s*/Page(?!s)").Count;
            var next = previous.ToInt64() + 1;
            if (next > pages)
                return IntPtr.Zero;
            properties.PageNumber = (int)next;
            return new IntPtr(next);
        }

        public static void FreeStaticSharedData()
        {
        }

        public static void ParserClose(IntPtr handle)
        {
            GCHandle.FromIntPtr(handle).Free();
        }
    }
}
