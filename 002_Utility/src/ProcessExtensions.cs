/*
 * Starts a process with both output streams redirected and wraps it in a ProcessBuffer, and counts
 * the bytes waiting unread in a redirected stream without consuming them. The count comes from
 * PeekNamedPipe on the handle beneath a StreamReader, so a polling reader can size each read to
 * what is already there.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace BelroMex.General
{
    public static class ProcessExtensions
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool PeekNamedPipe(SafeHandle handle, IntPtr buffer, uint nBufferSize,
         IntPtr bytesRead, out uint bytesAvail, IntPtr bytesLeftThisMessage);


        //  extends ProcessStartInfo to create a buffer that is capable of capturing its standard output and standard error
        public static ProcessBuffer StartProcessWithBufferCapture(this ProcessStartInfo psi)
        {
            //  enforce redirects
            psi.UseShellExecute = false;
            // ProcessBuffer reads both StandardOutput and StandardError, which Process only
            // exposes when redirected.
            psi.RedirectStandardOutput  = true;
            psi.RedirectStandardError   = true;

            Process proc = Process.Start(psi);
            return new ProcessBuffer(proc);
        }

        /// <summary>Get number of bytes available</summary>
        /// <param name="reader">Must be a StreamReader</param>
        public static uint GetBytesAvailable(this TextReader reader)
        {
            Stream? stream = (reader as StreamReader)?.BaseStream;
            // Any other stream type leaves the handle null and is rejected below.
            SafeHandle? handle = (stream as FileStream)?.SafeFileHandle ?? (SafeHandle?)(stream as AnonymousPipeClientStream)?.SafePipeHandle;
            if(handle == null)
                throw new ArgumentException("Reader must be a StreamReader that is connected to a base FileStream");

            uint ret ;
            // A null buffer of size zero only queries the count, leaving the data in the pipe for
            // the following Read.
            PeekNamedPipe(handle, IntPtr.Zero, 0, IntPtr.Zero, out ret, IntPtr.Zero);
            return ret;
        }

    }
}
