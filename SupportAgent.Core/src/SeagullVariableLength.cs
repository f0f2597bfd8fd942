using System;
using System.Runtime.InteropServices;

namespace SupportAgent.Core
{
    /// <summary>
    /// Sets a Seagull driver's stored label form to variable-length stock sized for
    /// the order, through the printer's PrinterDriverData\Settings values (sizes in
    /// microns). Success is judged by reading the values back, not by the return code
    /// of SetPrinterDataEx.
    /// </summary>
    public static class SeagullVariableLength
    {
        public const string Key = @"PrinterDriverData\Settings";
        public const string StockType = "User Form: Label Stock Type";
        public const string FormData = "User Form: Data";
        public const string TopMargin = "User Form: Variable Top Margin";
        public const string BottomMargin = "User Form: Variable Bottom Margin";
        public const int VariableLength = 2;
        public const int FormDataLength = 28;

        /// <summary>
        /// Printer all-access is needed because the settings are written, not just read.
        /// </summary>
        const int PrinterAllAccess = 983052;
        const int RegDword = 4;
        const int RegBinary = 3;

        /// <summary>MM to microns as the driver stores them.</summary>
        public static int Microns(double mm) => (int)Math.Round(mm * 1000);

        /// <summary>
        /// Copies the stored form and replaces the label width (bytes 0-3) and length
        /// (bytes 4-7) with microns, zeroing bytes 8-15. Returns null when the stored form
        /// is missing or has the wrong size, or a dimension is not positive.
        /// </summary>
        public static byte[] FormWith(byte[] current, double widthMm, double lengthMm)
        {
            if (current == null || current.Length != FormDataLength || widthMm <= 0 || lengthMm <= 0)
                return null;
            // Cloning keeps bytes 16-27 of the driver's form as stored.
            var buf = (byte[])current.Clone();
            BitConverter.GetBytes(Microns(widthMm)).CopyTo(buf, 0);
            BitConverter.GetBytes(Microns(lengthMm)).CopyTo(buf, 4);
            // Bytes 8-15 are zeroed alongside the new size.
            BitConverter.GetBytes(0).CopyTo(buf, 8);
            BitConverter.GetBytes(0).CopyTo(buf, 12);
            return buf;
        }

        /// <summary>
        /// Writes the form, stock type and margins, then verifies them by reading them back.
        /// Returns null when the stock type or form cannot be read, true when every value
        /// reads back as written, false when the printer cannot be opened, a write fails or
        /// a value reads back differently.
        /// </summary>
        public static bool? Apply(string printerName, double widthMm, double lengthMm, double marginInches)
        {
            var pd = new PrinterDefaults { DesiredAccess = PrinterAllAccess };
            IntPtr h;
            if (!OpenPrinter(printerName, out h, ref pd)) return false;
            try
            {
                var stock = ReadDword(h, StockType);
                // A null result means the driver lacks these settings; false is kept for a failed
                // attempt.
                if (stock == null) return null;
                var form = FormWith(ReadBinary(h, FormData), widthMm, lengthMm);
                if (form == null) return null;
                // Margin is given in inches; e.g. 0.1 in is 2.54 mm, stored as 2540 microns.
                int margin = Microns(marginInches * 25.4);
                // Order matters: stock type is switched to variable length before the form and
                // margins, and the first failed write stops the rest.
                if (!WriteDword(h, StockType, VariableLength)
                    || !WriteBinary(h, FormData, form)
                    || !WriteDword(h, TopMargin, margin)
                    || !WriteDword(h, BottomMargin, margin))
                    return false;
                // Only width and length are compared below; the driver may rewrite the other form
                // bytes.
                var back = ReadBinary(h, FormData);
                stock = ReadDword(h, StockType);
                return stock == VariableLength
                    && ReadDword(h, TopMargin) == margin
                    && ReadDword(h, BottomMargin) == margin
                    && back != null && back.Length == form.Length
                    && BitConverter.ToInt32(back, 0) == BitConverter.ToInt32(form, 0)
                    && BitConverter.ToInt32(back, 4) == BitConverter.ToInt32(form, 4);
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // Runs on every path after a successful open, including the early null returns.
                ClosePrinter(h);
            }
        }

        static byte[] ReadBinary(IntPtr h, string value)
        {
            int needed, type;
            // First call with no buffer only asks for the needed size; its return code is ignored.
            GetPrinterDataEx(h, Key, value, out type, null, 0, out needed);
            if (needed <= 0) return null;
            var buf = new byte[needed];
            int got;
            return GetPrinterDataEx(h, Key, value, out type, buf, needed, out got) == 0 ? buf : null;
        }

        static int? ReadDword(IntPtr h, string value)
        {
            var b = ReadBinary(h, value);
            // A value shorter than four bytes reads as absent rather than throwing.
            return b != null && b.Length >= 4 ? (int?)BitConverter.ToInt32(b, 0) : null;
        }

        static bool WriteDword(IntPtr h, string value, int number)
        {
            return SetPrinterDataEx(h, Key, value, RegDword, BitConverter.GetBytes(number), 4) == 0;
        }

        static bool WriteBinary(IntPtr h, string value, byte[] data)
        {
            return SetPrinterDataEx(h, Key, value, RegBinary, data, data.Length) == 0;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct PrinterDefaults
        {
            public IntPtr Datatype;
            public IntPtr DevMode;
            public int DesiredAccess;
        }

        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool OpenPrinter(string name, out IntPtr handle, ref PrinterDefaults defaults);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool ClosePrinter(IntPtr handle);

        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern int GetPrinterDataEx(IntPtr handle, string key, string value, out int type,
            byte[] data, int size, out int needed);

        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern int SetPrinterDataEx(IntPtr handle, string key, string value, int type,
            byte[] data, int size);
    }
}
