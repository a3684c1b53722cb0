/*
 * Rewrites the header lines of a print job as the job streams through in chunks. Modify splits the
 * data at '\n'. A complete line is rewritten by the first matching modification, or copied
 * unchanged if none matches. A line that starts with a group's insertion prefix is also preceded
 * by that group's still-unmatched substitutions. Matched modifications and finished groups are
 * removed from the shared list, and once none remain all further data passes through untouched.
 * Initialize must run before Modify, and GetRestOfBuffer is called after the last chunk.
 */
namespace JobModifier
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using Contracts;
    using NLog;

    public class HeaderModifier : IHeaderModifier
    {
        private const RegexOptions regexOptions = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private PrintRequest request;
        private readonly IHeaderModificationFactory headerModificationFactory;
        /// <summary>
        /// Holds the bytes after the last '\n' of the previous chunk and carries them into the next
        /// call.
        /// </summary>
        private byte[] previousBuffer = new byte[0];
        private List<IHeaderModificationGroup> headerModificationGroups;
        public bool ModificationNeeded => headerModificationGroups.Any();

        public HeaderModifier(IHeaderModificationFactory headerModificationFactory)
        {
            this.headerModificationFactory = headerModificationFactory;
        }

        public void Initialize(PrintRequest request)
        {
            this.request = request;
            this.headerModificationGroups = this.headerModificationFactory.Create(request);
        }

        public byte[] Modify(byte[] inputBuffer)
        {
            var buffer = this.MergeWithPreviousBuffer(inputBuffer);
            var bufferStart = 0;
            var outputBuffers = new List<byte[]>();

            // Stops as soon as every group is done and leaves the rest of the buffer for
            // GetFinalBuffer to pass through.
            while (bufferStart < buffer.Length && this.headerModificationGroups.Any())
            {
                var endOfLinePosition = Array.IndexOf(buffer, (byte)'\n', bufferStart);
                if (endOfLinePosition == -1)
                {
                    break;
                }

                this.ModifyLine(buffer, bufferStart, endOfLinePosition, outputBuffers);
                // Example: carried "AB" plus input "C\nD" gives "ABC\nD". The line "ABC\n" is
                // handled, bufferStart becomes 4, and "D" is left over.
                bufferStart = endOfLinePosition + 1;
            }

            return this.GetFinalBuffer(outputBuffers, buffer, bufferStart);
        }

        private byte[] MergeWithPreviousBuffer(byte[] inputBuffer)
        {
            byte[] buffer;
            if (this.previousBuffer.Length > 0)
            {
                buffer = new byte[this.previousBuffer.Length + inputBuffer.Length];
                Buffer.BlockCopy(this.previousBuffer, 0, buffer, 0, this.previousBuffer.Length);
                Buffer.BlockCopy(inputBuffer, 0, buffer, this.previousBuffer.Length, inputBuffer.Length);
            }
            else
            {
                // With no carry-over, the input array itself is used rather than a copy.
                buffer = inputBuffer;
            }

            return buffer;
        }

        private void ModifyLine(byte[] buffer, int position, int endOfLinePosition, List<byte[]> outputBuffers)
        {
            // The length includes the '\n', so patterns see the line ending and the output keeps
            // it.
            var lineLength = endOfLinePosition - position + 1;
            var line = Encoding.UTF8.GetString(buffer, position, lineLength);

            // ToArray takes a snapshot because groups are removed from the list inside the loop.
            // Only modifications still in the group are inserted, meaning those not matched on an
            // earlier line, and they go before the prefix line.
            foreach (var headerModificationGroup in this.headerModificationGroups.Where(g => line.StartsWith(g.InsertionLinePrefix)).ToArray())
            {
                var substitution = string.Concat(headerModificationGroup.Modifications
                    .Where(m => m.AddWhenNotFoundBeforeInsertionLine)
                    .Select(m => m.Substitution));

                // Lines are decoded as UTF-8 but written back in the printer's job encoding.
                var substitutionBuffer = this.request.Printer.JobEncoding.GetBytes(substitution);
                outputBuffers.Add(substitutionBuffer);

                this.headerModificationGroups.Remove(headerModificationGroup);
            }

            // FirstOrDefault stops at the first group whose TryModifyLine rewrites the line, so at
            // most one modification applies per line. If none applies, the original bytes are
            // kept.
            if (this.headerModificationGroups.FirstOrDefault(g => this.TryModifyLine(line, g, outputBuffers)) == null)
            {
                outputBuffers.Add(buffer.SubArray(position, lineLength));
            }
        }

        private bool TryModifyLine(string line, IHeaderModificationGroup headerModificationGroup, List<byte[]> outputBuffers)
        {
            // Uses only the first modification with a non-empty pattern that matches, ignoring
            // case.
            var modificaton = headerModificationGroup.Modifications.FirstOrDefault(m => !string.IsNullOrEmpty(m.Pattern) && Regex.IsMatch(line, m.Pattern, HeaderModifier.regexOptions));
            if (modificaton == null)
            {
                return false;
            }

            // "$" is escaped so that user names, titles and values are written as they are.
            var result = Regex.Replace(line, modificaton.Pattern, modificaton.Substitution.Replace("$", "$$"), HeaderModifier.regexOptions);
            var resultBuffer = this.request.Printer.JobEncoding.GetBytes(result);

            outputBuffers.Add(resultBuffer);
            // After removal, a later line with the same match is left alone, and this modification
            // is no longer inserted at the prefix line.
            headerModificationGroup.Modifications.Remove(modificaton);

            if (!headerModificationGroup.Modifications.Any())
            {
                this.headerModificationGroups.Remove(headerModificationGroup);
            }

            return true;
        }

        private byte[] GetFinalBuffer(List<byte[]> outputBuffers, byte[] buffer, int position)
        {
            var restOfLineToSkip = buffer.Length - position;
            // While groups remain, the tail may be a partial line still to be matched, so it is
            // held back. When no groups remain, it is emitted directly.
            if (this.headerModificationGroups.Any() || restOfLineToSkip == 0)
            {
                // A copy: the input may be the caller's read buffer, which is refilled before the next call.
                this.previousBuffer = restOfLineToSkip > 0 ? (byte[])buffer.SubArray(position, restOfLineToSkip).Clone() : new byte[0];
            }
            else
            {
                outputBuffers.Add(buffer.SubArray(position, restOfLineToSkip));
                this.previousBuffer = new byte[0];
            }

            var result = new byte[outputBuffers.Sum(outputBuffer => outputBuffer.Length)];
            var position2 = 0;
            foreach (var outputBuffer in outputBuffers)
            {
                Buffer.BlockCopy(outputBuffer, 0, result, position2, outputBuffer.Length);
                position2 += outputBuffer.Length;
            }

            return result;
        }

        public byte[] GetRestOfBuffer()
        {
            if (!this.ModificationNeeded)
            {
                return new byte[0];
            }

            var unmodified = string.Join(",", this.headerModificationGroups.Select(m => m.GetType().Name));
            logger.Warn(
                $"Some modifications could not be applied: {unmodified}. It could cause problem when printing the job.");

            // IMPORTANT: We don't know where exactly we stopped modification process - so we return entire previous buffer.
            return this.previousBuffer;
        }
    }
}
