/*
 * Turns a document into another format with Ghostscript (the gs program, Debian's ghostscript),
 * as GhostScriptSettings describe the output: device, resolution, page size or pixel dimensions,
 * pages and fill order.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace prineTia.Framework
{
    public enum GhostScriptDevices
    {
        tiffg3,
    }

    public enum GhostScriptPageSizes
    {
        UNDEFINED,
        letter,
    }

    public static class GhostScript
    {
        /// <summary>
        /// Builds a gs command line from settings_, runs it and waits for it to finish. A nonzero
        /// exit code throws with whatever gs printed.
        /// </summary>
        public static void GenerateOutput(string inputFile_, string outputFile_, GhostScriptSettings settings_, ILogger log_)
        {
            // These are standard Ghostscript flags: quiet, no pause between pages, exit when done,
            // and restricted file access.
            var args = new StringBuilder("-q -dNOPAUSE -dBATCH -dSAFER");
            args.AppendFormat(" -sDEVICE={0}", settings_.Device);
            if (!settings_.Resolution.IsEmpty)
                args.AppendFormat(" -r{0}x{1}", settings_.Resolution.Width, settings_.Resolution.Height);
            // A named paper size wins over manual point dimensions. FIXEDMEDIA keeps that size
            // even where the document asks for another.
            if (settings_.PageSize.Native != GhostScriptPageSizes.UNDEFINED)
                args.AppendFormat(" -sPAPERSIZE={0} -dFIXEDMEDIA", settings_.PageSize.Native);
            else if (!settings_.PageSize.Manual.IsEmpty)
                args.AppendFormat(" -dDEVICEWIDTHPOINTS={0} -dDEVICEHEIGHTPOINTS={1} -dFIXEDMEDIA", settings_.PageSize.Manual.Width, settings_.PageSize.Manual.Height);
            // -g sets the output page size in device pixels.
            if (settings_.TiffDimensions.HasValue)
                args.AppendFormat(" -g{0}x{1}", settings_.TiffDimensions.Value.Width, settings_.TiffDimensions.Value.Height);
            // The fill order is passed as the enum's integer value.
            if (settings_.FillOrder != GhostScriptFillOrder.UNDEFINED)
                args.AppendFormat(" -dFillOrder={0}", (int)settings_.FillOrder);
            if (!settings_.Pages.AllPages)
                args.AppendFormat(" -dFirstPage={0} -dLastPage={1}", settings_.Pages.Start, settings_.Pages.End);
            args.AppendFormat(" -sOutputFile=\"{0}\" \"{1}\"", outputFile_, inputFile_);

            log_?.Debug4("gs {0}", args);
            var psi = new ProcessStartInfo("gs", args.ToString())
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };
            using (Process gs = Process.Start(psi))
            {
                // Both streams are read to the end before WaitForExit, so ExitCode is available
                // once the process has ended and the text can go into the exception message.
                string output = gs.StandardOutput.ReadToEnd() + gs.StandardError.ReadToEnd();
                gs.WaitForExit();
                if (gs.ExitCode != 0)
                    throw new Exception(string.Format("Ghostscript failed ({0}): {1}", gs.ExitCode, output.Trim()));
            }
        }
    }
}
