/*
 * Answers the engine calls that Engine passes on: string variables live in Strings, and Plan and
 * Apply only record what was asked. Engine builds a real Engine object over this instance, so code
 * under test reads and writes these variables through the usual API. Every other call throws
 * NotSupportedException, so a test fails when the code reaches for anything else.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace GalsaRex.Tests
{
    /// <summary>
    /// The Burn engine's side of the interface that BootstrapperCore's Engine calls: string
    /// variables, and what was planned and applied.
    /// </summary>
    class TestEngine : IBootstrapperEngine
    {
        /// <summary>
        /// Returned by GetVariableString for an unknown variable and for a buffer too small to hold
        /// the value.
        /// </summary>
        const int NotFound = unchecked((int)0x80070490), MoreData = unchecked((int)0x800700EA);

        public readonly Dictionary<string, string> Strings = new Dictionary<string, string>();
        public LaunchAction? Planned;
        /// <summary>
        /// Set by Apply, never reset.
        /// </summary>
        public bool Applied;

        /// <summary>
        /// The real Engine over this one, as the host hands it to the bootstrapper application.
        /// </summary>
        public Engine Engine => (Engine)Activator.CreateInstance(typeof(Engine), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { this }, null);

        /// <summary>
        /// Two-call protocol: with no buffer or too few characters the caller gets the needed
        /// length including the terminating null, then calls again. For "1", pcchValue 1 is too
        /// small and becomes 2.
        /// </summary>
        public int GetVariableString(string wzVariable, IntPtr wzValue, ref int pcchValue)
        {
            if (!Strings.TryGetValue(wzVariable, out string value))
                return NotFound;
            if (wzValue == IntPtr.Zero || pcchValue <= value.Length)
            {
                pcchValue = value.Length + 1;
                return MoreData;
            }
            // Copies the value and its terminating null into the caller's buffer.
            Marshal.Copy((value + "\0").ToCharArray(), 0, wzValue, value.Length + 1);
            return 0;
        }

        /// <summary>
        /// Reads the value as a null-terminated UTF-16 string.
        /// </summary>
        public void SetVariableString(string wzVariable, IntPtr wzValue) => Strings[wzVariable] = Marshal.PtrToStringUni(wzValue);
        public void Plan(LaunchAction action) => Planned = action;
        public void Apply(IntPtr hwndParent) => Applied = true;
        public void Log(LogLevel level, string wzMessage) { }

        /// <summary>
        /// Calls no test expects throw, so reaching one fails the test.
        /// </summary>
        public void GetPackageCount(out int pcPackages) => throw new NotSupportedException();
        public int GetVariableNumeric(string wzVariable, out long pllValue) => throw new NotSupportedException();
        public int GetVariableVersion(string wzVariable, out long pqwValue) => throw new NotSupportedException();
        public int FormatString(string wzIn, StringBuilder wzOut, ref int pcchOut) => throw new NotSupportedException();
        public int EscapeString(string wzIn, StringBuilder wzOut, ref int pcchOut) => throw new NotSupportedException();
        public void EvaluateCondition(string wzCondition, out bool pf) => throw new NotSupportedException();
        public void SendEmbeddedError(int dwErrorCode, string wzMessage, int dwUIHint, out int pnResult) => throw new NotSupportedException();
        public void SendEmbeddedProgress(int dwProgressPercentage, int dwOverallProgressPercentage, out int pnResult) => throw new NotSupportedException();
        public void SetUpdate(string wzLocalSource, string wzDownloadSource, long qwValue, UpdateHashType hashType, byte[] rgbHash, int cbHash) => throw new NotSupportedException();
        public void SetLocalSource(string wzPackageOrContainerId, string wzPayloadId, string wzPath) => throw new NotSupportedException();
        public void SetDownloadSource(string wzPackageOrContainerId, string wzPayloadId, string wzUrl, string wzUser, string wzPassword) => throw new NotSupportedException();
        public void SetVariableNumeric(string wzVariable, long llValue) => throw new NotSupportedException();
        public void SetVariableVersion(string wzVariable, long qwValue) => throw new NotSupportedException();
        public void CloseSplashScreen() => throw new NotSupportedException();
        public void Detect(IntPtr hwndParent) => throw new NotSupportedException();
        public int Elevate(IntPtr hwndParent) => throw new NotSupportedException();
        public void Quit(int dwExitCode) => throw new NotSupportedException();
        public void LaunchApprovedExe(IntPtr hwndParent, string wzApprovedExeForElevationId, string wzArguments, int dwWaitForInputIdleTimeout) => throw new NotSupportedException();
    }
}
