/*
 * Starts an external executable with no window and collects its standard output and error text
 * asynchronously. Run builds the process and passes RunningProcess both the process object and the
 * task from RunProcess. RunProcess starts the process, attaches the stream handlers and, if a
 * caller-supplied writer is given, feeds standard input through it. The task completes when the
 * Exited event reports the result, and success means exit code zero.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using NLog;
using System;
using System.IO;

namespace Common
{
	public static class ExternalProcess
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		public static RunningProcess Run( string processPath, string arguments = "", Func<BinaryWriter, Task> feedProcessInput = null )
		{
			string fullProcessName = processPath + " " + arguments;
			logger.Trace( $"Starting process [{fullProcessName}]." );

			ProcessStartInfo info = GetProcessInfo( processPath, arguments, feedProcessInput != null );

			var process = new Process
			{
				StartInfo = info,
				EnableRaisingEvents = true
			};

			return new RunningProcess( process, RunProcess( feedProcessInput, process, fullProcessName ) );
		}



		private static async Task<ProcessResult> RunProcess( Func<BinaryWriter, Task> feedProcessInput, Process process, string fullProcessName )
		{
			var standardOutput = "";
			var errorOutput = "";
			TaskCompletionSource<ProcessResult> processExecution = new TaskCompletionSource<ProcessResult>();

			process.OutputDataReceived += ( sender, args ) =>
			{
				// Each line keeps its line break; null marks the end of the output.
				if ( args.Data != null )
					standardOutput += args.Data + Environment.NewLine;
			};

			process.ErrorDataReceived += ( sender, args ) =>
			{
				errorOutput += args.Data;
			};

			process.Exited += ( sender, args ) =>
			{
				// Exited can come before the last output lines; this waits for both streams to end.
				process.WaitForExit();
				processExecution.TrySetResult( new ProcessResult( process.ExitCode == 0, standardOutput, errorOutput, null ) );
			};

			// If Start returns false, an unsuccessful result with empty output is returned
			// straight away instead of waiting on the Exited handler.
			if ( !process.Start() )
			{
				logger.Error( $"Failed to run process [{fullProcessName}]." );
				return new ProcessResult( false, "", "", null );
			}


			// Asynchronous reading can only begin after Start, and the data handlers fire only
			// once it has.
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();

			if ( feedProcessInput != null )
			{
				// Disposing the writer closes standard input, which tells the child process that
				// its input has ended.
				using ( BinaryWriter processInput = new BinaryWriter( process.StandardInput.BaseStream ) )
					await feedProcessInput( processInput ).Before( processExecution.Task ).ConfigureAwait( false );
			}

			return await processExecution.Task.ConfigureAwait( false );
		}


		private static ProcessStartInfo GetProcessInfo( string processPath, string arguments, bool redirectStandardInput )
		{
			return new ProcessStartInfo( processPath )
			{
				UseShellExecute = false,
				WorkingDirectory = Path.GetDirectoryName( processPath ),
				CreateNoWindow = true,
				WindowStyle = ProcessWindowStyle.Hidden,
				ErrorDialog = false,
				RedirectStandardInput = redirectStandardInput,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				Arguments = arguments
			};
		}
	}
}
