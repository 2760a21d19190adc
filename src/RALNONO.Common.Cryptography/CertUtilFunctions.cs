/*
 * Revokes a certificate on a certification authority by running the certutil tool with server, CA
 * and serial number as quoted arguments. Each Revoke overload builds the argument string from
 * sanitized values and hands it to ExecuteCertUtil. ExecuteCertUtil starts certutil without a
 * window, captures both standard output and standard error, and returns the output text. A nonzero
 * exit code raises CertUtilException carrying the argument string and the error text instead.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.Threading.Tasks;


namespace RALNONO.Common.Cryptography
{
    public static class CertUtilFunctions
    {

        public static void Revoke(string serverName, string caName, string serialNo, out string output)
        {
            // Example: server srv, CA Issuing CA and serial 1a2b give the arguments -revoke
            // -config "srv\Issuing CA" "1a2b".
            output = ExecuteCertUtil(string.Format("-revoke -config \"{0}\\{1}\" \"{2}\"", Sanitize(serverName), Sanitize(caName), Sanitize(serialNo)));
        }

        public static void Revoke(string serverName, string caName, string serialNo, RevocationReason reason, out string output)
        {
            // The numeric value of the reason follows the quoted serial number, unquoted.
            output = ExecuteCertUtil(string.Format("-revoke -config \"{0}\\{1}\" \"{2}\" {3}", Sanitize(serverName), Sanitize(caName), Sanitize(serialNo), (int)reason));
        }

        /// <summary>
        /// Removes characters that could break out of a quoted command-line argument.
        /// </summary>
        private static string Sanitize(string value)
        {
            if (value == null)
            {
                return value;
            }

            // Under Windows argument parsing a backslash just before a closing quote escapes that
            // quote, so trailing backslashes are trimmed along with every quote; for example a"b\
            // becomes ab. A null passes through, and string.Format renders it as empty.
            return value.Replace("\"", string.Empty).TrimEnd('\\');
        }

        private static string ExecuteCertUtil(string arguments)
        {
            string output = string.Empty;

            using (Process process = new Process())
            {
                process.StartInfo.FileName = "certutil";
                process.StartInfo.Arguments = arguments;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;

                process.Start();
                // Standard error is read asynchronously while standard output is read to the end,
                // so neither pipe can fill up and stall certutil before it exits.
                Task<string> errorReading = process.StandardError.ReadToEndAsync();

                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                // On a nonzero exit the method throws, so the Revoke caller's output parameter is
                // never assigned, and the exception message carries the error text read earlier.
                if (process.ExitCode != 0)
                {
                    string error = errorReading.Result;

                    if (output.Length > 0)
                    {
                        output += Environment.NewLine;
                    }

                    output += process.StandardError.ReadToEnd();

                    throw new CertUtilException(arguments, error);
                }
            }

            return output;
        }
    }
}
