/*
 * Caches a device list produced by an async loader and reloads it once it is older than the
 * expiry. A one-slot SemaphoreSlim lets only one caller check or fetch at a time, so concurrent
 * callers wait for a single fetch. InitializesDevices must run before GetDevices, because the
 * loader is null until then.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Contracts;
using NLog;

namespace RemoteProxies
{
    public class ServerCache : IServerCache
    {
        protected static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public string[] ControllerIps { get; set; }

        private List<Device> devices;
        private Func<Task<List<Device>>> getDevices;
        private TimeSpan devicesExpiry;
        /// <summary>
        /// MinValue makes the first GetDevices call always count as expired.
        /// </summary>
        private DateTime devicesLastLoaded = DateTime.MinValue;
        private readonly SemaphoreSlim deviceCacheLock = new SemaphoreSlim(1);

        /// <summary>
        /// A zero expiry makes every GetDevices call reload from the loader.
        /// </summary>
        public void InitializesDevices(Func<Task<List<Device>>> getDevices, TimeSpan expiry)
        {
            this.getDevices = getDevices;
            devicesExpiry = expiry;
        }

        public async Task<List<Device>> GetDevices()
        {
            await deviceCacheLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Uses local time, and the comparison is inclusive, so an age exactly equal to the
                // expiry triggers a reload.
                if (DateTime.Now - devicesLastLoaded >= devicesExpiry)
                {
                    logger.Debug("Devices cache has expired, getting new Devices from the server.");
                    List<Device> fetchedDevices = await getDevices().ConfigureAwait(false);
                    // A null result keeps the old list and timestamp, so the next call retries;
                    // until the first non-null fetch the method returns null.
                    if (fetchedDevices != null)
                    {
                        devices = fetchedDevices;
                        devicesLastLoaded = DateTime.Now;
                    }
                }
            }
            finally
            {
                deviceCacheLock.Release();
            }

            // Returns the cached list instance itself, shared by all callers.
            return devices;
        }
    }
}
