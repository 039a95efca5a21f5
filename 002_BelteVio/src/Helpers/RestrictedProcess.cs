/*
 * Starts a command line under a reduced copy of the caller's own token, either returning its
 * process ID at once or waiting for it inside a job object. RunCore serves both public methods. It
 * copies the current token with the built-in Administrators SID disabled, then writes the user
 * SID, a default DACL for SYSTEM and the user, and an integrity label into the copy before
 * creating the process. Every SID, buffer and handle it acquires is freed in one finally block,
 * and Win32 failures reach callers as InvalidOperationException with a localized text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace BelteVio.Helpers
{
    public static class RestrictedProcess
    {
        /// <summary>Launch without waiting and return the PID; stdout is not captured.</summary>
        public static int Launch(string commandLine, string workDir)
        {
            // No environment block is passed, so the child inherits this process's environment;
            // its handles are closed before RunCore returns, leaving the PID as the only way to
            // track it.
            try
            {
                // Fire-and-forget path: memory limit and timeout are not applied.
                return RunCore(commandLine, workDir, null, 0L, TimeSpan.Zero, true).Pid;
            }
            catch (Win32Exception ex)
            {
                throw new InvalidOperationException(DescribeStartFailure(ex, commandLine), ex);
            }
        }

        /// <summary>
        /// Blocks until the child exits or the timeout elapses. A null env lets the child inherit
        /// this process's environment, while a non-null one replaces it entirely; TimeSpan.Zero
        /// kills a child that is still running at once.
        /// </summary>
        public static Result Run(string commandLine, string workDir, IDictionary<string, string>? env, long memLimitBytes, TimeSpan timeout)
        {
            try
            {
                var (exitCode, timedOut, _) = RunCore(commandLine, workDir, env, memLimitBytes, timeout, false);
                return new Result(exitCode, timedOut);
            }
            catch (Win32Exception ex)
            {
                throw new InvalidOperationException(DescribeStartFailure(ex, commandLine), ex);
            }
        }

        private static string DescribeStartFailure(Win32Exception ex, string commandLine)
        {
            // A quoted command line yields the text between the first pair of quotes, others the
            // first space-separated token: a quoted C:\Tools\a b.exe followed by -x gives
            // C:\Tools\a b.exe, and git status gives git.
            string program = commandLine.StartsWith('"') ? commandLine.Split('"')[1] : commandLine.Split(' ')[0];
            // Error codes 2 and 3 get the install hint; every other code is reported with its
            // number and the system message.
            if (ex.NativeErrorCode == 2 || ex.NativeErrorCode == 3)
            {
                return Loc.L("Programm oder Arbeitsordner nicht gefunden: " + program + ". Programm installieren (z. B. mit 'winget search <Name>') oder Pfad pruefen.", "Program or working directory not found: " + program + ". Install the program (for example via 'winget search <name>') or check the path.");
            }
            return Loc.L($"Eingeschraenkter Prozessstart von {program} fehlgeschlagen (Windows-Fehler {ex.NativeErrorCode}: {ex.Message})", $"Restricted process start of {program} failed (Windows error {ex.NativeErrorCode}: {ex.Message})");
        }

        /// <summary>
        /// Shared worker for Launch and Run; on the launchOnly path the returned exit code and
        /// timeout flag are always 0 and false.
        /// </summary>
        private static (int ExitCode, bool TimedOut, int Pid) RunCore(string commandLine, string workDir, IDictionary<string, string>? env, long memLimitBytes, TimeSpan timeout, bool launchOnly)
        {
            // Every native resource starts as IntPtr.Zero so the finally block frees only what was
            // acquired before a failure.
            IntPtr userSid = IntPtr.Zero;
            IntPtr securityDescriptor = IntPtr.Zero;
            IntPtr tokenInfo = IntPtr.Zero;
            IntPtr currentProcess = GetCurrentProcess();
            IntPtr processToken = IntPtr.Zero;
            IntPtr restrictedToken = IntPtr.Zero;
            IntPtr adminSid = IntPtr.Zero;
            IntPtr integritySid = IntPtr.Zero;
            IntPtr labelBuffer = IntPtr.Zero;
            IntPtr envBlock = IntPtr.Zero;
            IntPtr disableSids = IntPtr.Zero;
            PROCESS_INFORMATION processInfo = default;
            try
            {
                // Each failing call throws a parameterless Win32Exception, which reads the last
                // Win32 error kept by the SetLastError imports.
                if (!OpenProcessToken(currentProcess, 983551U, out processToken))
                {
                    throw new Win32Exception();
                }
                if (!ConvertStringSidToSid("S-1-5-32-544", out adminSid))
                {
                    throw new Win32Exception();
                }
                // One SID_AND_ATTRIBUTES entry: the SID pointer at offset 0 and a zero attribute
                // at offset IntPtr.Size, 16 bytes in a 64-bit process.
                disableSids = Marshal.AllocHGlobal(IntPtr.Size * 2);
                Marshal.WriteIntPtr(disableSids, 0, adminSid);
                Marshal.WriteInt32(disableSids, IntPtr.Size, 0);
                // The Administrators SID becomes deny-only in the copy: it can still match deny
                // entries but grants nothing. No SIDs are deleted and no restricting SIDs are
                // added.
                if (!CreateRestrictedToken(processToken, 1U, 1U, disableSids, 0U, IntPtr.Zero, 0U, IntPtr.Zero, out restrictedToken))
                {
                    throw new Win32Exception();
                }
                string userSidString;
                // The identity is disposed right after its SID string is read; that string is used
                // twice, converted to a SID for the token and embedded in the SDDL below.
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    userSidString = identity.User!.Value;
                }
                if (!ConvertStringSidToSid(userSidString, out userSid))
                {
                    throw new Win32Exception();
                }
                tokenInfo = Marshal.AllocHGlobal(IntPtr.Size);
                Marshal.WriteIntPtr(tokenInfo, userSid);
                if (!SetTokenInformation(restrictedToken, 4, tokenInfo, (uint)IntPtr.Size))
                {
                    throw new Win32Exception();
                }
                // The SDDL is a DACL with two allow entries granting generic all access to
                // LocalSystem and the current user, for example
                // D:(A;;GA;;;SY)(A;;GA;;;S-1-5-21-...).
                if (!ConvertStringSecurityDescriptorToSecurityDescriptor("D:(A;;GA;;;SY)(A;;GA;;;" + userSidString + ")", 1U, out securityDescriptor, IntPtr.Zero))
                {
                    throw new Win32Exception();
                }
                // The DACL pointer points inside securityDescriptor, so that descriptor stays
                // allocated until the finally block.
                if (!GetSecurityDescriptorDacl(securityDescriptor, out _, out IntPtr dacl, out _))
                {
                    throw new Win32Exception();
                }
                // The same pointer-sized buffer is reused, its user SID pointer overwritten by the
                // DACL pointer.
                Marshal.WriteIntPtr(tokenInfo, dacl);
                if (!SetTokenInformation(restrictedToken, 6, tokenInfo, (uint)IntPtr.Size))
                {
                    throw new Win32Exception();
                }
                if (!ConvertStringSidToSid("S-1-16-8192", out integritySid))
                {
                    throw new Win32Exception();
                }
                // Worked size in 64-bit: this SID has one sub-authority, so GetLengthSid gives 12.
                // The buffer is 8+4+12+4+4 = 32 bytes, while the length passed below is 8*2+12 =
                // 28.
                uint lengthSid = GetLengthSid(integritySid);
                labelBuffer = Marshal.AllocHGlobal((int)(IntPtr.Size + 4 + lengthSid + 4 + 4));
                Marshal.WriteIntPtr(labelBuffer, 0, integritySid);
                Marshal.WriteInt32(labelBuffer, IntPtr.Size, 32);
                if (!SetTokenInformation(restrictedToken, 25, labelBuffer, (uint)(IntPtr.Size * 2) + lengthSid))
                {
                    throw new Win32Exception();
                }
                // Builds KEY=VALUE entries, each ending in a null, plus one closing null: {B=2,
                // a=1} becomes a=1\0B=2\0\0. StringToHGlobalUni adds its own terminator, so an
                // empty dictionary still yields a valid empty block.
                if (env != null)
                {
                    StringBuilder envBuilder = new StringBuilder();
                    foreach (KeyValuePair<string, string> pair in env.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                    {
                        envBuilder.Append(pair.Key).Append('=').Append(pair.Value).Append('\0');
                    }
                    envBuilder.Append('\0');
                    envBlock = Marshal.StringToHGlobalUni(envBuilder.ToString());
                }
                STARTUPINFO si = new STARTUPINFO
                {
                    cb = Marshal.SizeOf<STARTUPINFO>()
                };
                // The command line goes in a mutable buffer because the Unicode CreateProcess
                // functions may write into it; with no application name, its first token names the
                // program, which is what DescribeStartFailure extracts.
                StringBuilder cmd = new StringBuilder(commandLine);
                if (!CreateProcessAsUser(restrictedToken, null, cmd, IntPtr.Zero, IntPtr.Zero, false, (uint)(launchOnly ? 1024 : 134218756), envBlock, workDir, ref si, out processInfo))
                {
                    throw new Win32Exception();
                }
                if (launchOnly)
                {
                    ResumeThread(processInfo.hThread);
                    return (0, false, processInfo.dwProcessId);
                }
                else
                {
                    using (JobObject job = new JobObject(memLimitBytes))
                    {
                        // The job is attached before ResumeThread so its memory limit is in place
                        // when the child's main thread is resumed.
                        job.AssignHandle(processInfo.hProcess);
                        ResumeThread(processInfo.hThread);
                        // The wait is capped one below uint.MaxValue, the no-limit value: 30 s
                        // waits 30000 ms, 60 days (5184000000 ms) is cut to 4294967294 ms, and 258
                        // means the wait ran out.
                        bool timedOut = WaitForSingleObject(processInfo.hProcess, (uint)Math.Min(timeout.TotalMilliseconds, uint.MaxValue - 1)) == 258U;
                        if (timedOut)
                        {
                            // TerminateProcess only starts the termination; the wait lets the exit
                            // code below be the termination code.
                            TerminateProcess(processInfo.hProcess, 1U);
                            WaitForSingleObject(processInfo.hProcess, uint.MaxValue);
                        }
                        // The unsigned exit code is cast to int, so values above int.MaxValue turn
                        // negative, e.g. 4294967295 becomes -1; after a timeout it is the
                        // termination code 1.
                        GetExitCodeProcess(processInfo.hProcess, out uint exitCode);
                        return ((int)exitCode, timedOut, processInfo.dwProcessId);
                    }
                }
            }
            finally
            {
                if (processInfo.hProcess != IntPtr.Zero)
                {
                    CloseHandle(processInfo.hProcess);
                }
                if (processInfo.hThread != IntPtr.Zero)
                {
                    CloseHandle(processInfo.hThread);
                }
                if (processToken != IntPtr.Zero)
                {
                    CloseHandle(processToken);
                }
                if (restrictedToken != IntPtr.Zero)
                {
                    CloseHandle(restrictedToken);
                }
                // SIDs and the descriptor from the string-conversion APIs are released with
                // LocalFree, and the AllocHGlobal and StringToHGlobalUni buffers with FreeHGlobal;
                // the two must not be swapped.
                if (adminSid != IntPtr.Zero)
                {
                    LocalFree(adminSid);
                }
                if (userSid != IntPtr.Zero)
                {
                    LocalFree(userSid);
                }
                if (securityDescriptor != IntPtr.Zero)
                {
                    LocalFree(securityDescriptor);
                }
                if (tokenInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(tokenInfo);
                }
                if (integritySid != IntPtr.Zero)
                {
                    LocalFree(integritySid);
                }
                if (labelBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(labelBuffer);
                }
                if (disableSids != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(disableSids);
                }
                if (envBlock != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(envBlock);
                }
            }
        }

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr p, uint access, out IntPtr tok);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ConvertStringSidToSid(string s, out IntPtr sid);

        [DllImport("advapi32.dll")]
        private static extern uint GetLengthSid(IntPtr sid);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string sddl, uint rev, out IntPtr sd, IntPtr size);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetSecurityDescriptorDacl(IntPtr sd, out bool present, out IntPtr acl, out bool defaulted);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CreateRestrictedToken(IntPtr tok, uint flags, uint nDisable, IntPtr disable, uint nDelete, IntPtr del, uint nRestrict, IntPtr restrict, out IntPtr newTok);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetTokenInformation(IntPtr tok, int cls, IntPtr info, uint len);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcessAsUser(IntPtr tok, string? app, StringBuilder cmd, IntPtr pa, IntPtr ta, bool inherit, uint flags, IntPtr env, string dir, ref STARTUPINFO si, out PROCESS_INFORMATION pi);

        [DllImport("kernel32.dll")]
        private static extern uint ResumeThread(IntPtr t);

        [DllImport("kernel32.dll")]
        private static extern uint WaitForSingleObject(IntPtr h, uint ms);

        [DllImport("kernel32.dll")]
        private static extern bool TerminateProcess(IntPtr h, uint code);

        [DllImport("kernel32.dll")]
        private static extern bool GetExitCodeProcess(IntPtr h, out uint code);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr h);

        /// <summary>
        /// ExitCode is the child's own code, or 1 when TimedOut is true and the child was
        /// terminated.
        /// </summary>
        public sealed record Result(int ExitCode, bool TimedOut);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string? lpReserved;
            public string? lpDesktop;
            public string? lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }
    }
}
