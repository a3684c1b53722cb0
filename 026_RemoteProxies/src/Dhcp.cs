/*
 * Reads the DHCP option 9 (LPR servers) addresses for a network adapter through the Windows DHCP
 * client API in dhcpcsvc.dll, and raises an event when that option changes. DhcpNative holds the
 * P/Invoke declarations, the marshalled records and the unmanaged-pointer helpers that Dhcp builds
 * on. ListenForDhcpChanges registers a change notification per adapter id and stores its handle in
 * a concurrent dictionary. It then starts a long-running task that blocks on the handle and fires
 * DhcpChanged each time the handle is signalled. StopListeningForDhcpChanges removes and
 * deregisters that handle. GetDhcpPrintServerAddresses makes one request to learn the size and a
 * second to fetch the data, then decodes the bytes as IPv4 addresses.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using NLog;

namespace RemoteProxies
{
    public static class DhcpNative
    {
        public const int Success = 0;
        /// <summary>
        /// DhcpRequestParams returns this when the supplied buffer is too small, and pSize then
        /// holds the size it needs; GetDhcpPrintServerAddresses relies on this for its size query.
        /// </summary>
        public const int MoreData = 234;
        /// <summary>
        /// Passed to WaitForSingleObject as the timeout, so the watcher thread waits with no time
        /// limit.
        /// </summary>
        public const uint Infinite = 0xFFFFFFFF;
        /// <summary>
        /// WaitForSingleObject returns zero when the handle is signalled; any other result ends the
        /// watch loop for that adapter.
        /// </summary>
        public const uint EventRaised = 0x00000000;
        
        /// <summary>
        /// The values are combinable bits; this code only ever sends Synchronous.
        /// </summary>
        [Flags]
        public enum RequestMode : uint
        {
            Persistent = 0x00000001,
            Synchronous = 0x00000002,
            Asynchronous = 0x00000004,
            Cancel = 0x00000008,
            Mask = 0x0000000F
        }

        /// <summary>
        /// Sequential layout keeps the fields in declared order so they match the native parameter
        /// record; IsVendor is marshalled as a 4-byte Win32 BOOL.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Parameters
        {
            public uint Flags;
            public Option OptionId;
            [MarshalAs(UnmanagedType.Bool)] public bool IsVendor;
            /// <summary>
            /// The native request fills Data and nBytesData; GetDhcpPrintServerAddresses reads them
            /// before its finally block frees the request buffer.
            /// </summary>
            public IntPtr Data;
            public uint nBytesData;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ParametersArray
        {
            public uint nParams;
            public IntPtr Params;
        }

        [DllImport("dhcpcsvc.dll")]
        public static extern uint DhcpCApiInitialize(out uint Version);

        [DllImport("dhcpcsvc.dll")]
        public static extern void DhcpCApiCleanup();

        [DllImport("dhcpcsvc.dll", CharSet = CharSet.Unicode)]
        public static extern uint DhcpRequestParams(
            RequestMode Flags,
            IntPtr Reserved,
            string AdapterName,
            IntPtr ClassId,
            ParametersArray SendParams,
            ParametersArray RecdParams,
            IntPtr Buffer,
            ref uint pSize,
            IntPtr RequestIdStr);

        [DllImport("dhcpcsvc.dll", CharSet = CharSet.Unicode)]
        public static extern uint DhcpRegisterParamChange(
            uint Flags,
            IntPtr Reserved,
            string AdapterName,
            IntPtr ClassId,
            ParametersArray Params,
            ref IntPtr handle);

        [DllImport("dhcpcsvc.dll", CharSet = CharSet.Unicode)]
        public static extern uint DhcpDeRegisterParamChange(
            uint Flags,
            IntPtr Reserved,
            ref IntPtr handle);

        /// <summary>
        /// Used only to block the watcher thread on a change-notification handle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint WaitForSingleObject(
             IntPtr handle,
            uint dwMilliseconds);


        /// <summary>
        /// The numbers are DHCP option codes; only LprServers, code 9, is used, and it is the
        /// "option 9" in the log messages.
        /// </summary>
        public enum Option : uint
        {
            Name = 0x66,
            Pad = 0x00,
            SubnetMask = 0x01,
            TimeOffset = 0x02,
            RouterAddress = 0x03,
            TimeServers = 0x04,
            Ien116NameServers = 0x05,
            DomainNameServers = 0x06,
            LogServers = 0x07,
            CookieServers = 0x08,
            LprServers = 0x09,
            ImpressServers = 0x0A,
            RlpServers = 0x0B,
            HostName = 0x0C,
            BootFileSize = 0x0D,
            MeritDumpFile = 0x0E,
            DomainName = 0x0F,
            SwapServer = 0x10,
            RootDisk = 0x11,
            ExtensionsPath = 0x12
        }

        /// <summary>
        /// Copies length bytes from unmanaged memory into a new managed array; a length of 0 gives
        /// an empty array.
        /// </summary>
        public static Byte[] ToByteArray(this IntPtr pointer, int length)
        {
            byte[] buffer = new byte[length];
            Marshal.Copy(pointer, buffer, 0, length);
            return buffer;
        }

        /// <summary>
        /// Allocates fresh unmanaged memory that the caller owns and must release with
        /// FreeIfNotNull. Passing false is correct because the new block holds no earlier structure
        /// to destroy.
        /// </summary>
        public static IntPtr ToPtr<TStruct>(this TStruct structure) where TStruct : struct
        {
            var pointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TStruct)));
            Marshal.StructureToPtr(structure, pointer, false);
            return pointer;
        }

        /// <summary>
        /// Returns a managed copy of the record at pointer, so later changes to that memory do not
        /// affect it.
        /// </summary>
        public static TStruct ToStructure<TStruct>(this IntPtr pointer) where TStruct : struct
        {
            return (TStruct)Marshal.PtrToStructure(pointer, typeof(TStruct));
        }

        /// <summary>
        /// Treats zero as "nothing allocated", so finally blocks can call it on every path.
        /// </summary>
        public static void FreeIfNotNull(IntPtr pointer)
        {
            if (pointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pointer);
            }
        }
    }

    public class Dhcp
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Maps adapter id to notification handle. A zero placeholder is added before registering,
        /// so a concurrent call for the same id returns true instead of registering twice.
        /// </summary>
        private readonly ConcurrentDictionary<string, IntPtr> handles = new ConcurrentDictionary<string, IntPtr>();
        public event Action DhcpChanged;

        /// <summary>
        /// Initializes the DHCP client API once per instance; the native return code is ignored and
        /// only the reported version is logged.
        /// </summary>
        public Dhcp()
        {
            logger.Debug("Initializing DHCP API.");
            uint version;
            try
            {
                DhcpNative.DhcpCApiInitialize(out version);
                logger.Trace($"Initialized DHCP API with version [{version}].");
            }
            catch (Exception e)
            {
                // The DHCP client API is Windows-only; elsewhere the later calls fail and are caught.
                logger.Warn(e, "DHCP API is not available.");
            }
        }

        /// <summary>
        /// Returns true if the adapter is already tracked or registration succeeds. On failure it
        /// removes the placeholder so a later call can retry. The watcher task is started before
        /// the real handle replaces the placeholder in the dictionary.
        /// </summary>
        public bool ListenForDhcpChanges(string interfaceId)
        {
            if (!handles.TryAdd(interfaceId, IntPtr.Zero))
            {
                return true;
            }
            logger.Debug($"Registering for watching DHCP changes on interface {interfaceId}.");
            IntPtr handle;
            if (!SubscribeForDhcpEvent(interfaceId, out handle))
            {
                logger.Debug($"Cannot register for watching DHCP changes on interface {interfaceId}.");
                handles.TryRemove(interfaceId, out handle);
                return false;
            }
            // LongRunning because the task blocks without limit in WaitForSingleObject, which
            // would otherwise tie up a thread-pool thread.
            Task.Factory.StartNew(() =>
                {
                    WatchDhcpChange(interfaceId, handle);
                }, TaskCreationOptions.LongRunning);
            handles[interfaceId] = handle;
            return true;
        }

        /// <summary>
        /// Registers for change notification on option 9 with flag 1; a return of 0 counts as
        /// success, with handle holding the event to wait on. Exceptions are logged and reported as
        /// false.
        /// </summary>
        private static bool SubscribeForDhcpEvent(string interfaceId, out IntPtr handle)
        {
            handle = new IntPtr();
            var parameters = GetOption9Parameters();
            try
            {
                return DhcpNative.DhcpRegisterParamChange(1, IntPtr.Zero, interfaceId, IntPtr.Zero,
                parameters, ref handle) == 0;
            }
            catch (Exception exception)
            {
                logger.Trace(exception, $"Error occured when registering for watching DHCP changes on interface {interfaceId}.");
                return false;
            }
        }

        /// <summary>
        /// Builds a one-entry array asking for option 9 with no data attached; Params points to
        /// unmanaged memory the caller must free.
        /// </summary>
        private static DhcpNative.ParametersArray GetOption9Parameters()
        {
            return new DhcpNative.ParametersArray
            {
                nParams = 1,
                Params = new DhcpNative.Parameters
                {
                    Data = IntPtr.Zero,
                    Flags = 0,
                    IsVendor = false,
                    OptionId = DhcpNative.Option.LprServers,
                    nBytesData = 0
                }.ToPtr()
            };
        }

        /// <summary>
        /// Invokes the event once per signal and ends the task for good after the first wait that
        /// does not return EventRaised or throws.
        /// </summary>
        private void WatchDhcpChange(string interfaceId, IntPtr handle)
        {
            while (WaitUntilHandleIsRaised(interfaceId, handle))
            {
                // Handlers run on this watcher thread; the null check skips the call when nobody
                // is subscribed.
                DhcpChanged?.Invoke();
            }
        }

        private static bool WaitUntilHandleIsRaised(string interfaceId, IntPtr handle)
        {
            try
            {
                var result = DhcpNative.WaitForSingleObject(handle, DhcpNative.Infinite);
                var wasRaised = result == DhcpNative.EventRaised;
                if (result != DhcpNative.EventRaised)
                {
                    logger.Debug(
                        $"Problem occured when waiting for DHCP changes on interface {interfaceId}, return code {result}. Stopping watching for DHCP changes on this interface.");
                }
                return wasRaised;
            }
            catch (Exception exception)
            {
                logger.Debug(exception, $"Error when waiting for DHCP changes on interface {interfaceId}. Stopping watching for DHCP changes on this interface.");
                return false;
            }
        }

        /// <summary>
        /// Returns false if the id is not tracked. The entry is removed before deregistering, so it
        /// is gone even when deregistration fails.
        /// </summary>
        public bool StopListeningForDhcpChanges(string interfaceId)
        {
            IntPtr handle;
            if (!handles.TryRemove(interfaceId, out handle))
            {
                return false;
            }
            logger.Debug($"Unregistering from watching DHCP changes on interface {interfaceId}.");
            var result = UnsubscribeFromDhcpEvent(interfaceId, ref handle);
            if (!result)
            {
                logger.Debug($"Cannot unregister from watching DHCP changes on interface {interfaceId}.");
            }
            return result;
        }

        private static bool UnsubscribeFromDhcpEvent(string interfaceId, ref IntPtr handle)
        {
            try
            {
                return DhcpNative.DhcpDeRegisterParamChange(1, IntPtr.Zero, ref handle) == 0;
            }
            catch (Exception exception)
            {
                logger.Trace(exception, $"Error occured when unregistering from watching DHCP changes on interface {interfaceId}.");
                return false;
            }
        }

        public List<string> GetDhcpPrintServerAddresses(string interfaceId)
        {
            var addresses = new List<string>();

            var size = (uint) 0;
            var bufferPtr = IntPtr.Zero;
            var recdParamsArray = GetOption9Parameters();
            try
            {
                var result = DhcpRequestParams(interfaceId, recdParamsArray, ref size, IntPtr.Zero);
                // Any other result, including Success on the size query, is treated as "no option
                // 9 data".
                if (result != DhcpNative.MoreData)
                {
                    logger.Trace($"Dhcp9 request for interface {interfaceId} ended with result: No data awailable.");
                    return addresses;
                }

                bufferPtr = Marshal.AllocHGlobal((int) size);

                result = DhcpRequestParams(interfaceId, recdParamsArray, ref size, bufferPtr);
                if (result != DhcpNative.Success)
                {
                    logger.Trace($"Dhcp9 request for interface {interfaceId} did not succeed. Cannot proceed");
                    return addresses;
                }

                if (recdParamsArray.Params == IntPtr.Zero)
                {
                    logger.Trace($"Dhcp9 request for interface {interfaceId} did not recieve any data.");
                    return addresses;
                }

                // The native call wrote Data and nBytesData into the record that Params points to,
                // so that record is read back here.
                var recdParams = recdParamsArray.Params.ToStructure<DhcpNative.Parameters>();
                var buffer = recdParams.Data.ToByteArray((int) recdParams.nBytesData);
                // Integer division drops trailing bytes that do not make a full 4-byte address,
                // for example 10 bytes give 2 addresses.
                for (int i = 0; i < buffer.Length/4; i++)
                {
                    // With a 4-byte array, IPAddress builds an IPv4 address from bytes in network
                    // order.
                    var address = new IPAddress(buffer.Skip(i * 4).Take(4).ToArray());
                    addresses.Add(address.ToString());
                }

                return addresses;
            }
            catch (Exception exception)
            {
                logger.Debug(exception, $"Dhcp9 request for interface {interfaceId} did not succeed.");
                return addresses;
            }
            finally
            {
                // Runs on every path, early returns and exceptions included, freeing both the
                // response buffer and the option request record.
                DhcpNative.FreeIfNotNull(bufferPtr);
                DhcpNative.FreeIfNotNull(recdParamsArray.Params);
            }
        }

        /// <summary>
        /// Sends no parameters and synchronously asks for those in recdParamsArray; a zero
        /// bufferPtr makes this the size query.
        /// </summary>
        private static uint DhcpRequestParams(string interfaceId, DhcpNative.ParametersArray recdParamsArray, ref uint bufferSize, IntPtr bufferPtr)
        {
            var sendParamsArray = new DhcpNative.ParametersArray
            {
                nParams = 0,
                Params = IntPtr.Zero
            };
            return DhcpNative.DhcpRequestParams(
                DhcpNative.RequestMode.Synchronous,
                IntPtr.Zero,
                interfaceId,
                IntPtr.Zero,
                sendParamsArray,
                recdParamsArray,
                bufferPtr,
                ref bufferSize,
                IntPtr.Zero);
        }
    }
}
