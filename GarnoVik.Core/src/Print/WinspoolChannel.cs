/*
 * Sends raw printer bytes through the Windows spooler by printer name. Send opens the printer,
 * starts a RAW document and one page, copies the bytes to unmanaged memory, writes them, then ends
 * the page and document and closes the handle. Nested finally blocks undo each step that
 * succeeded, and every failure surfaces as an IOException.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace GarnoVik.Core.Print
{
    /// <summary>驱动打印机通道：按打印机名经 Windows 打印后台（winspool）提交一份 RAW 文档，原样写入字节；失败向上抛。</summary>
    public sealed class WinspoolChannel : IPrinterChannel
    {
        readonly string _name;

        /// <summary>
        /// A null or blank name becomes empty, which makes Send fail before it calls the spooler.
        /// </summary>
        public WinspoolChannel(string printerName) => _name = printerName == null ? "" : printerName.Trim();

        public void Send(byte[] data)
        {
            if (_name.Length == 0) throw new IOException("未配置打印机：请在「系统设置→打印设置」选择打印机");
            IntPtr h;
            if (!OpenPrinter(_name, out h, IntPtr.Zero))
                throw new IOException("打印机打不开(" + _name + ")：请确认已安装该打印机且名称与「控制面板→设备和打印机」中一致");
            try
            {
                // RAW 数据类型：字节不经驱动渲染，直接交给打印机（ESC/POS、TSPL 指令）。
                var doc = new DocInfo { DocName = "GarnoVik", DataType = "RAW" };
                // StartDocPrinter returns a job id, or 0 on failure. Level 1 matches the DocInfo
                // layout.
                if (StartDocPrinter(h, 1, doc) == 0) throw new IOException("打印机拒绝任务(" + _name + ")");
                try
                {
                    StartPagePrinter(h);
                    IntPtr p = Marshal.AllocHGlobal(data.Length);
                    try
                    {
                        Marshal.Copy(data, 0, p, data.Length);
                        int w;
                        // A short write, where fewer bytes are reported than were sent, also
                        // counts as a failure.
                        if (!WritePrinter(h, p, data.Length, out w) || w != data.Length)
                            throw new IOException("打印机写入失败(" + _name + ")");
                    }
                    finally { Marshal.FreeHGlobal(p); }
                    EndPagePrinter(h);
                }
                finally { EndDocPrinter(h); }
            }
            finally { ClosePrinter(h); }
        }

        /// <summary>DOC_INFO_1：文档名、输出文件（null = 送打印机）、数据类型。</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        sealed class DocInfo
        {
            public string DocName;
            /// <summary>
            /// OutputFile is left null so output goes to the printer rather than to a file. The
            /// Unicode sequential layout matches the wide-character spooler calls.
            /// </summary>
            public string OutputFile;
            public string DataType;
        }

        /// <summary>
        /// CharSet.Unicode selects the wide-character spooler entry points, which matches the
        /// Unicode DocInfo.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int StartDocPrinter(IntPtr printer, int level, [In] DocInfo docInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool StartPagePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool WritePrinter(IntPtr printer, IntPtr bytes, int count, out int written);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool EndPagePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool EndDocPrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool ClosePrinter(IntPtr printer);
    }
}
