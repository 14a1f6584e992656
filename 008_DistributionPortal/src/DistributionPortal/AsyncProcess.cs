using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace DistributionPortal
{
    /// <summary>
    /// This wrapper class provides an asynchronous implementation of the System.Diagnostics.Process class.
    /// </summary>
    internal static class AsyncProcess
    {
        /// <summary>
        /// Runs a process and returns its exit code. Callers can optionally specify callbacks to consume the process's output and error streams as lines of text.
        /// </summary>
        /// <param name="fileName">The name of the file containing the process's executable.</param>
        /// <param name="arguments">The process's command line arguments.</param>
        /// <param name="outputDataReceived">An optional lambda function to receive the process's output stream.</param>
        /// <param name="errorDataReceived">An optional lambda function to receive the process's error stream.</param>
        /// <returns>Returns the process's exit code.</returns>
        public async static Task<int> RunProcessAsync(string fileName, string arguments, DataReceivedEventHandler outputDataReceived = null, DataReceivedEventHandler errorDataReceived = null)
        {
            // No-op handlers stand in for missing callbacks. Both streams are still redirected and
            // read below, so the child does not block on a full pipe.
            if (outputDataReceived == null)
            {
                outputDataReceived = delegate { };
            }

            if (errorDataReceived == null)
            {
                errorDataReceived = delegate { };
            }

            // EnableRaisingEvents is required for Exited to fire; without it the returned task
            // would never complete. The process is disposed only after that task completes.
            using (Process process = new Process()
            {
                StartInfo = { FileName = fileName, Arguments = arguments, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true },
                EnableRaisingEvents = true,
            })
            {
                return await RunProcessAsync(process, outputDataReceived, errorDataReceived).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Runs a process and returns its exit code. Callers can optionally specify callbacks to consume the process's output and error streams as lines of text.
        /// </summary>
        /// <param name="process">The Process object to be run.</param>
        /// <param name="outputDataReceived">An optional lambda function to receive the process's output stream.</param>
        /// <param name="errorDataReceived">An optional lambda function to receive the process's error stream.</param>
        /// <returns>Returns the process's exit code.</returns>
        private static Task<int> RunProcessAsync(Process process, DataReceivedEventHandler outputDataReceived, DataReceivedEventHandler errorDataReceived)
        {
            // Bridges the Exited event to an awaitable task. The result is set once, when the
            // process has exited.
            TaskCompletionSource<int> tcs = new TaskCompletionSource<int>();

            process.Exited += (sender, args) =>
            {
                process.WaitForExit(); // the output and error streams are read to their end
                tcs.SetResult(process.ExitCode);
            };

            // Handlers are attached before Start and the asynchronous reads begin, so no early
            // line is raised without a subscriber.
            process.OutputDataReceived += outputDataReceived;
            process.ErrorDataReceived += errorDataReceived;

            if (!process.Start())
            {
                throw new InvalidOperationException("Could not start process: " + process);
            }

            // Asynchronous reading may only begin after Start. Each line raises a DataReceived
            // event, and a final event with null Data marks the end of that stream.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            return tcs.Task;
        }
    }
}
