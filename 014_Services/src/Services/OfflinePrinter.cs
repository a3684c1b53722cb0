/*
 * Builds print requests for offline printing from a locally persisted list of recently used
 * printers. GetPrintRequest loads that list, moves unavailable printers to the end and lets the
 * user pick one through uiProxy. It adds Ricoh user data when needed and wraps everything in a
 * PrintRequest with job id 0. PersistLastUsedPrinter appends printers with new host names to the
 * same file. File reads and writes each take a static semaphore shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Configuration;
using Contracts;
using NLog;
using RemoteProxies;

using Ymq;
using JobReceiver;
using System.Diagnostics.CodeAnalysis;

namespace Services
{
	public class OfflinePrinter : IOfflinePrinter, IDisposable
	{
		private readonly Logger logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Fixed job id used for every offline PrintJob.
		/// </summary>
		private const long offlineJobId = 0;
		private readonly IDataSerializer serializer;
		private readonly IConfiguration configuration;
		private readonly RicohConnector ricohConnector;
		private readonly IUiProxy uiProxy;

		public OfflinePrinter(IConfiguration configuration, RicohConnector ricohConnector, IUiProxy uiProxy,
			IDataSerializer serializer)
		{
			this.configuration = configuration;
			this.ricohConnector = ricohConnector;
			this.uiProxy = uiProxy;
			this.serializer = serializer;
		}

		/// <summary>
		/// Returns null instead of throwing on every failure path: no persisted printers, the user
		/// declining, or any exception, which is logged with an optional memory dump.
		/// </summary>
		public async Task<PrintRequest> GetPrintRequest(JobTicket jobTicket, List<Printer> unavailablePrinters)
		{
			Printer selectedPrinter = null;
			try
			{
				logger.Info($"Starting offline print for job [{jobTicket}].");
				var printers = await GetLastUsedPrinters().ConfigureAwait(false);
				if (!printers.Any())
				{
					logger.Error($"Failed to print job [{jobTicket}] in offline mode. No printer persisted in file [{configuration.LastUsedPrintersFileName}].");
					return null;
				}
				printers = SetPrintersAvailability(printers, unavailablePrinters);
				var selected = await uiProxy.GetOfflinePrinter(jobTicket.UserName, printers).ConfigureAwait(false);
				// Kept in the outer variable so the catch block can name the printer that was
				// chosen.
				selectedPrinter = selected;
				if (selectedPrinter == null)
				{
					logger.Info("User rejected offline printing.");
					return null;
				}
				var vendorSpecifics = await GetVendorSpecifics(selectedPrinter, jobTicket).ConfigureAwait(false);
				var printJob = new PrintJob(offlineJobId, jobTicket.JobGuid, jobTicket.JobTitle, configuration.SpoolerId, new FinishingOptions(), vendorSpecifics);
				var user = new User(jobTicket.UserName, jobTicket.UserName);
				return new PrintRequest(Guid.NewGuid().ToString(), printJob, user, selectedPrinter, true);
			}
			catch (Exception e)
			{
				logger.ErrorWithDump(e, $"Failed to print job [{jobTicket}] in offline mode on printer [{selectedPrinter?.ToString() ?? "unknown"}].", configuration.DumpMemoryOnCrash);
				return null;
			}
		}

		/// <summary>
		/// Keeps the available printers in their saved order and appends every unavailable printer
		/// after them, with Printer equality deciding the Except. For example, saved [A,B,C] with
		/// unavailable [B] gives [A,C,B].
		/// </summary>
		private List<Printer> SetPrintersAvailability(List<Printer> printers, List<Printer> unavailablePrinters)
		{
			var result = printers.Except(unavailablePrinters).ToList();
			result.AddRange(unavailablePrinters);
			return result;
		}

		private async Task<VendorSpecifics> GetVendorSpecifics(Printer printer, JobTicket jobTicket)
		{
			// Only Ricoh printers get vendor data; for them the user id comes from ricohConnector
			// and the first VendorSpecifics argument is null.
			if (printer.Vendor != PrinterVendor.Ricoh)
			{
				return null;
			}
			var userId = await ricohConnector.GetUserId(jobTicket, printer).ConfigureAwait(false);
			return new VendorSpecifics(null, userId);
		}

		/// <summary>
		/// Static, so every instance serializes its access to the same printers file.
		/// </summary>
		private static readonly SemaphoreSlim printerPersistingSemaphore = new SemaphoreSlim(1);

		private async Task<List<Printer>> GetLastUsedPrinters()
		{
			await printerPersistingSemaphore.WaitAsync().ConfigureAwait(false);
			try
			{
				if (!File.Exists(configuration.LastUsedPrintersFileName))
				{
					return new List<Printer>();
				}
				logger.Debug($"Loading last used printers from file [{configuration.LastUsedPrintersFileName}].");
				var serializedPrinters = File.ReadAllBytes(configuration.LastUsedPrintersFileName);
				var result = serializer.Deserialize<List<Printer>>(serializedPrinters);
				// Reverse, Take, Reverse keeps the last MaximumOfflinePrinters entries in their
				// original order; for example, [A,B,C,D] with a maximum of 2 gives [C,D]. The
				// newest entries sit at the end because PersistLastUsedPrinter appends.
				result.Reverse();
				return result.Take(configuration.MaximumOfflinePrinters).Reverse().ToList();
			}
			catch (Exception e)
			{
				// A missing, unreadable or undeserializable file is logged as a warning and
				// treated as an empty list.
				logger.Warn(e, "Cannot load last used printers.");
			}
			finally
			{
				printerPersistingSemaphore.Release();
			}
			return new List<Printer>();
		}

		public async Task PersistLastUsedPrinter(Printer printer)
		{
			// The list read here is already trimmed to MaximumOfflinePrinters, so writing it back
			// with the new printer caps the file at one entry more than that.
			var lastUsedPrinters = await GetLastUsedPrinters().ConfigureAwait(false);
			// A printer whose host name is already saved is not written again, so it keeps its
			// position in the list.
			if (lastUsedPrinters.Any(p => p.HostName == printer.HostName))
			{
				return;
			}
			lastUsedPrinters.Add(printer);
			var serializedPrinters = serializer.Serialize(lastUsedPrinters);
			// The semaphore is taken again just for the write because GetLastUsedPrinters released
			// it on return; SemaphoreSlim is not reentrant, so it could not be held across that
			// call.
			await printerPersistingSemaphore.WaitAsync().ConfigureAwait(false);
			try
			{
				logger.Debug($"Persisting last used printer [{printer}] to file [{configuration.LastUsedPrintersFileName}].");
				// FileMode.Create truncates any existing file, so the serialized list replaces the
				// old content entirely.
				using (var printerFile = new FileStream(configuration.LastUsedPrintersFileName, FileMode.Create, FileAccess.Write, FileShare.Write, configuration.BufferSize, FileOptions.Asynchronous))
				{
					await printerFile.WriteAsync(serializedPrinters, 0, serializedPrinters.Length).ConfigureAwait(false);
					await printerFile.FlushAsync().ConfigureAwait(false);
				}
			}
			catch (Exception e)
			{
				logger.ErrorWithDump(e, $"Persisting last used printer [{printer}] failed.", configuration.DumpMemoryOnCrash);
			}
			finally
			{
				printerPersistingSemaphore.Release();
			}
		}

		public void Dispose()
		{
			printerPersistingSemaphore?.Dispose();
		}
	}
}
