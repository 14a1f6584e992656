using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace RalsaVia
{
    /// <summary>
    /// This wrapper class provides an asynchronous implementation of the System.Diagnostics.Process class.
    /// (The same helper as DistributionPortal's AsyncProcess, also returning the process ID.)
    /// </summary>
    internal static class AsyncProcess
    {
        /// <summary>
        /// Runs a process and returns its ID and exit code. Callers can optionally specify callbacks to consume the process's output and error streams as lines of text.
        /// </summary>
        /// <param name="fileName">The name of the file containing the process's executable.</param>
        /// <param name="arguments">The process's command line arguments.</param>
        /// <param name="outputDataReceived">An optional lambda function to receive the process's output stream.</param>
        /// <param name="errorDataReceived">An optional lambda function to receive the process's error stream.</param>
        /// <returns>Returns the process's ID and exit code.</returns>
        public async static Task<(int ProcessId, int ExitCode)> RunProcessAsync(string fileName, string arguments, DataReceivedEventHandler outputDataReceived = null, DataReceivedEventHandler errorDataReceived = null)
        {
            if (outputDataReceived == null)
            {
                outputDataReceived = delegate { };
            }

            if (errorDataReceived == null)
            {
                errorDataReceived = delegate { };
            }

            // A package copied on Linux loses its execute bit, which Windows files do not have.
            if (Environment.OSVersion.Platform == PlatformID.Unix && File.Exists(fileName.Trim('"')))
            {
                using (Process chmod = Process.Start("chmod", "+x \"" + fileName.Trim('"') + "\""))
                {
                    chmod.WaitForExit();
                }
            }

            // Callers quote the file name as a Windows command line would; Process quotes it itself (and Mono would not find it).
            using (Process process = new Process()
            {
                StartInfo = { FileName = fileName.Trim('"'), Arguments = arguments, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true },
                EnableRaisingEvents = true,
            })
            {
                return await RunProcessAsync(process, outputDataReceived, errorDataReceived).ConfigureAwait(false);
            }
        }

        private static Task<(int ProcessId, int ExitCode)> RunProcessAsync(Process process, DataReceivedEventHandler outputDataReceived, DataReceivedEventHandler errorDataReceived)
        {
            TaskCompletionSource<int> tcs = new TaskCompletionSource<int>();

            process.Exited += (sender, args) =>
            {
                process.WaitForExit(); // the output and error streams are read to their end
                tcs.TrySetResult(process.ExitCode);
            };

            process.OutputDataReceived += outputDataReceived;
            process.ErrorDataReceived += errorDataReceived;

            if (!process.Start())
            {
                throw new InvalidOperationException("Could not start process: " + process);
            }

            // Mono cannot always tell the ID of a process that has exited, so it is read now.
            int processId = process.Id;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            return tcs.Task.ContinueWith(exited => (processId, exited.Result), TaskContinuationOptions.ExecuteSynchronously);
        }
    }
}
