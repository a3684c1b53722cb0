/*
 * Passes 3D print jobs through unchanged, copying the stream to the output callback in chunks of
 * the configured buffer size.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Configuration;
using Contracts;
using JobDeliverer;

namespace JobModifier
{
    public class JobModifier3D: IJobModifier, IDisposable
    {
        private readonly IDeliveryConfiguration deliveryConfiguration;

        public JobModifier3D(IDeliveryConfiguration deliveryConfiguration)
        {
            this.deliveryConfiguration = deliveryConfiguration;
        }

        public async Task Modify(PrintRequest request, Stream jobData, Action<byte[]> writeOutput)
        {
            var buffer = new byte[deliveryConfiguration.BufferSize];
            int readBytes;
            while ((readBytes = await jobData.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
            {
                // A short read is copied into an array of the exact size, so the callback gets
                // only the bytes read; later reads then use this smaller array. Full reads hand
                // over the same array each time, and the next read refills it.
                if (readBytes != buffer.Length)
                {
                    var newBuffer = buffer;
                    buffer = new byte[readBytes];
                    Array.Copy(newBuffer, buffer, readBytes);
                }

                writeOutput(buffer);
            }
        }

        public void Dispose()
        {
        }
    }
}
