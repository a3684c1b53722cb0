/*
 * Pairs whether the chosen printer was available with the task completing with that print's
 * result.
 */
using Contracts;
using System.Threading.Tasks;

namespace Services
{
	public class PrintAttempt
	{
		public bool IsPrinterAvailable;
		public Task<PrintResult> Printing;

		public PrintAttempt(bool isPrinterAvailable, Task<PrintResult> printing)
		{
			IsPrinterAvailable = isPrinterAvailable;
			Printing = printing;
		}
	}
}
