using System.ComponentModel;
using System.Runtime.InteropServices;
using GalnoTec.Hardware.Abstractions;

namespace GalnoTec.Hardware.Windows;

/// <summary>
/// A receipt printer installed in Windows. Each job's bytes go to the spooler unchanged as one RAW
/// document, so ESC/POS commands reach the printer as they are.
/// </summary>
public sealed class RawReceiptPrinter : IReceiptPrinter
{
    /// <summary>ESC p 0: a pulse on drawer pin 2, 50 ms on and 500 ms off.</summary>
    private static readonly byte[] DrawerPulse = [0x1B, 0x70, 0x00, 0x19, 0xFA];
    private readonly string printerName;

    public RawReceiptPrinter(string printerName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(printerName);
        this.printerName = printerName;
    }

    /// <summary>
    /// A job that names a printer goes there, otherwise to the configured one. A printer that
    /// cannot be opened, or a missing spooler, fails the job; a failure once the document is
    /// started leaves the outcome Unknown, since part of the receipt may have printed.
    /// </summary>
    public Task<PrintResult> PrintAsync(PrintJob job, CancellationToken cancellationToken = default)
    {
        // The job's own printer is used only when its name is not blank.
        var target = string.IsNullOrWhiteSpace(job.PrinterName) ? printerName : job.PrinterName;
        return Task.Run(() =>
        {
            try
            {
                // The job id becomes the spooler document name.
                Send(target, job.Id, job.Payload);
                return new PrintResult(OperationOutcome.Succeeded, job.Id, "Printed");
            }
            catch (Exception exception) when (exception is IOException or DllNotFoundException)
            {
                // Opening the printer or starting the document failed, so nothing was queued and
                // no id is returned.
                return new PrintResult(OperationOutcome.Failed, null, exception.Message);
            }
            catch (Win32Exception exception)
            {
                return new PrintResult(OperationOutcome.Unknown, job.Id, exception.Message);
            }
        }, cancellationToken);
    }

    public Task OpenDrawerAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() => Send(printerName, "drawer", DrawerPulse), cancellationToken);

    public Task<DeviceHealth> GetHealthAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Ready means only that the spooler opened the printer by name. Paper and online state
            // are not queried.
            if (!NativeMethods.OpenPrinterW(printerName, out var handle, IntPtr.Zero))
            {
                return Task.FromResult(new DeviceHealth(false, "Unavailable", $"Принтер «{printerName}» не найден."));
            }

            NativeMethods.ClosePrinter(handle);
            return Task.FromResult(new DeviceHealth(true, "Ready"));
        }
        catch (DllNotFoundException exception)
        {
            return Task.FromResult(new DeviceHealth(false, "Unavailable", exception.Message));
        }
    }

    private static void Send(string printer, string documentName, byte[] payload)
    {
        if (!NativeMethods.OpenPrinterW(printer, out var handle, IntPtr.Zero))
        {
            // SetLastError = true on the imports lets GetLastPInvokeError return the code of the
            // failed call.
            throw new IOException($"Принтер «{printer}» не найден (код {Marshal.GetLastPInvokeError()}).");
        }

        try
        {
            var document = new NativeMethods.DocInfo1 { DocumentName = documentName, DataType = "RAW" };
            // StartDocPrinterW returns 0 on failure and a job id otherwise.
            if (NativeMethods.StartDocPrinterW(handle, 1, ref document) == 0)
            {
                throw new IOException($"Принтер «{printer}» не принял документ (код {Marshal.GetLastPInvokeError()}).");
            }

            try
            {
                // The conditions stop at the first failing call, and a short write counts as a
                // failure. The error code is read before EndDocPrinter and ClosePrinter run in the
                // finally blocks.
                if (!NativeMethods.StartPagePrinter(handle) ||
                    !NativeMethods.WritePrinter(handle, payload, payload.Length, out var written) ||
                    written != payload.Length ||
                    !NativeMethods.EndPagePrinter(handle))
                {
                    throw new Win32Exception(Marshal.GetLastPInvokeError(), $"Печать на «{printer}» прервалась.");
                }
            }
            finally
            {
                // The document is ended even after a failed write, so a partial job is closed
                // rather than left open.
                NativeMethods.EndDocPrinter(handle);
            }
        }
        finally
        {
            // Reached whenever OpenPrinterW succeeded, including when StartDocPrinterW failed.
            NativeMethods.ClosePrinter(handle);
        }
    }

    private static class NativeMethods
    {
        /// <summary>
        /// Sequential Unicode layout in DOC_INFO_1 field order: name, output file, data type. A
        /// null OutputFile sends the job to the printer rather than to a file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DocInfo1
        {
            public string DocumentName;
            public string? OutputFile;
            public string DataType;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool OpenPrinterW(string printerName, out IntPtr printer, IntPtr defaults);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int StartDocPrinterW(IntPtr printer, int level, ref DocInfo1 document);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool StartPagePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool EndPagePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool EndDocPrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool ClosePrinter(IntPtr printer);
    }
}
