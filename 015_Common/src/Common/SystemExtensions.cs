/*
 * General helpers: path separator conversion, racing tasks against timeouts or other tasks,
 * waiting for timer disposal, a double-buffered stream copy with an optional end-of-data marker,
 * Base64 with UTF-8, reading JSON objects from Base64 HTTP headers, and truncation. Copy uses the
 * Before overloads for its per-step timeout. It uses NoMoreData to tell a trailing marker byte on
 * a network stream from ordinary data.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Newtonsoft.Json;

namespace Common
{
    public static class SystemExtensions
    {
        public static string ToSystemPath(this string remoteUnc)
        {
            // On Mac/Unix backslashes become slashes, elsewhere slashes become backslashes.
            return CurrentPlatform.IsMac ? remoteUnc.Replace(@"\", "/") : remoteUnc.Replace("/", @"\");
        }

        /// <summary>
        /// True if the task finishes within the time limit. With Timeout.Infinite the task is
        /// awaited fully, so its exception propagates and the result can only be true. Otherwise
        /// the task races a Task.Delay and keeps running if the delay wins.
        /// </summary>
        public static async Task<bool> Before<T>(this Task<T> task, int milliseconds)
        {
            if (milliseconds == Timeout.Infinite)
            {
                await task.ConfigureAwait(false);
                return true;
            }

            return await task.Before(Task.Delay(milliseconds)).ConfigureAwait(false);
        }

        public static async Task<bool> Before<T>(this Task<T> task, TimeSpan timeout)
        {
            if (timeout == Timeout.InfiniteTimeSpan)
            {
                await task.ConfigureAwait(false);
                return true;
            }

            return await task.Before(Task.Delay(timeout)).ConfigureAwait(false);
        }

        public static async Task<bool> Before(this Task<bool> task, Task other, bool checkResult)
        {
            var any = await Task.WhenAny(task, other).ConfigureAwait(false);
            // With checkResult the task must also win and return true; awaiting it rethrows if it
            // faulted.
            return any == task && (!checkResult || await task.ConfigureAwait(false));
        }

        public static async Task<bool> Before<T>(this Task<T> task, Task other)
        {
            var any = await Task.WhenAny(task, other).ConfigureAwait(false);
            // WhenAny does not throw, so a faulted task that finishes first still yields true.
            return any == task;
        }

        public static async Task<bool> Before(this Task task, int milliseconds)
        {
            if (milliseconds == Timeout.Infinite)
            {
                await task.ConfigureAwait(false);
                return true;
            }

            return await task.Before(Task.Delay(milliseconds)).ConfigureAwait(false);
        }
        public static async Task<bool> Before(this Task task, TimeSpan timeout)
        {
            if (timeout == Timeout.InfiniteTimeSpan)
            {
                await task.ConfigureAwait(false);
                return true;
            }

            return await task.Before(Task.Delay(timeout)).ConfigureAwait(false);
        }

        public static async Task<bool> Before(this Task task, Task other)
        {
            var any = await Task.WhenAny(task, other).ConfigureAwait(false);
            return any == task;
        }

        /// <summary>
        /// Waits up to timeout milliseconds for running callbacks to finish, then returns even if
        /// they have not; a null timer does nothing.
        /// </summary>
        public static void Dispose(this Timer timer, int timeout)
        {
            if (timer == null)
            {
                return;
            }

            using (var ev = new ManualResetEvent(false))
            {
                timer.Dispose(ev);
                ev.WaitOne(timeout);
            }
        }

        /// <summary>
        /// Double buffering: each pass reads into the active buffer while the previous write drains
        /// from the other one. Both finish before the buffers swap, so a buffer is never refilled
        /// while it is being written. Returns the bytes written, not counting the marker.
        /// </summary>
        public static async Task<long> Copy(this Stream source, Stream destination, int bufferSize, long sourceSize = 0, TimeSpan? bufferTimeout = null, byte? endOfDataMarker = null)
        {
            bool sizeIsKnown = sourceSize > 0;
            long bytesCopied = 0;
            int activeBuffer = 0;
            var buffers = new[] { new byte[bufferSize], new byte[bufferSize] };
            Task writing = Task.FromResult(true);
            var timeout = bufferTimeout ?? Timeout.InfiniteTimeSpan;

            while (true)
            {
                // With a known size, at most the remaining bytes plus one for the marker are read.
                // With bufferSize 4096, sourceSize 10000, 8192 bytes copied and a marker set, this
                // gives min(4096, 1809) = 1809.
                int byteCount = sizeIsKnown ? (int)Math.Min(bufferSize, sourceSize - bytesCopied + (endOfDataMarker != null ? 1 : 0)) : bufferSize;
                var reading = source.ReadAsync(buffers[activeBuffer], 0, byteCount);

                // The limit covers the current read and the previous write together; with no
                // bufferTimeout it is infinite, and pending operations are not cancelled on
                // timeout.
                if (!await Task.WhenAll(reading, writing).Before(timeout).ConfigureAwait(false))
                {
                    throw new TimeoutException($"Could not read/write for {timeout.TotalSeconds} seconds.");
                }

                int bytesRead = reading.Result;
                if (bytesRead == 0)
                {
                    //Copied everything.
                    return bytesCopied;
                }

                // With a known size, a read past sourceSize means its last byte is the marker, and
                // its value is not checked: with 8 copied, a 3-byte read and size 10, 2 bytes are
                // written. With an unknown size the last byte must equal the marker and NoMoreData
                // must confirm the end.
                if (endOfDataMarker != null && (sizeIsKnown && (bytesCopied + bytesRead > sourceSize) || (!sizeIsKnown && buffers[activeBuffer][bytesRead - 1] == endOfDataMarker && await source.NoMoreData().ConfigureAwait(false))))
                {
                    //Trim end marker from buffer.
                    bytesRead--;

                    // The previous write was already awaited by WhenAll, so this last write can be
                    // awaited directly.
                    await destination.WriteAsync(buffers[activeBuffer], 0, bytesRead).ConfigureAwait(false);

                    //End marker found.
                    return bytesCopied + bytesRead;
                }

                bytesCopied += bytesRead;
                writing = destination.WriteAsync(buffers[activeBuffer], 0, bytesRead);
                activeBuffer ^= 1;
            }
        }

        private static async Task<bool> NoMoreData(this Stream source)
        {
            // Only an idle NetworkStream can be judged to be at its end; any other stream counts
            // as not at its end.
            if (!(source is NetworkStream stream) || stream.DataAvailable)
            {
                //Source stream is finite.
                return false;
            }

            //Give time for rest of data to come if transmission is finishing - network traffic can be similar to this, but I expect the end marker on the end.
            await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);

            //If stream was definitely at its end, there won't be a delay.
            return !stream.DataAvailable;
        }

        /// <summary>
        /// Decoded bytes are read as UTF-8; invalid Base64 throws FormatException.
        /// </summary>
        public static string Base64Decode(this string base64EncodedData)
        {
            var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
            return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
        }

        public static string Base64Encode(this string plainText)
        {
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(plainText));
        }

        /// <summary>
        /// Extracts information from <paramref name="request"/> that are sent over http protocol as request headers.
        /// </summary>
        /// <typeparam name="T">Type of information we want to extract from headers</typeparam>
        /// <param name="request">Request</param>
        /// <returns>extraced information.</returns>
        public static T GetFromHeaders<T>(this HttpRequestMessage request)
        {
            // The header name is the type's simple name, so T = Foo reads header Foo. Only its
            // first value is used, as Base64 of UTF-8 JSON, and a missing header gives default(T).
            var tname = typeof(T).Name;
            if (!request.Headers.Contains(tname))
            {
                return default(T);
            }

            // json to decode
            return JsonConvert.DeserializeObject<T>((Base64Decode(request.Headers.GetValues(tname).First())));
        }

        public static string Truncate(this string value, int maxLength)
        {
            // Null or empty input is returned as is; "abcdef" with 3 gives "abc".
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }
    }
}
