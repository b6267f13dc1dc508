/*
 * Sends a finished byte buffer to a printer port. A name beginning with COM is written through
 * SerialPort at 9600 baud, 8N1, with no flow control. Any other name is opened as the Windows
 * device path \\.\name with CreateFile and written in one WriteFile call. Every failure reaches
 * the caller as an IOException with a user-facing message.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.IO.Ports;
using System.Threading;

namespace GarnoVik.Core.Print
{
    /// <summary>端口通道：COM 走串口；其余端口（如 USB00x）按设备文件直接写入；失败向上抛。</summary>
    public sealed class PortChannel : IPrinterChannel
    {
        readonly string _port;

        /// <summary>
        /// A null name is stored as "", so Send can report an unconfigured port instead of failing
        /// on null.
        /// </summary>
        public PortChannel(string portName) => _port = portName == null ? "" : portName.Trim();

        public void Send(byte[] data)
        {
            if (_port.Length == 0) throw new IOException("未配置打印端口：请在「系统设置→打印设置」选择打印机或端口");
            if (_port.StartsWith("COM", StringComparison.OrdinalIgnoreCase)) { SendSerial(data); return; }
            SendRaw(data);
        }

        /// <summary>9600 8N1、无流控；写入后最多等待约 5 秒让发送缓冲排空。打开失败给出可操作提示。</summary>
        void SendSerial(byte[] data)
        {
            try
            {
                using (var p = new SerialPort(_port, 9600, Parity.None, 8, StopBits.One))
                {
                    p.Handshake = Handshake.None;
                    p.WriteTimeout = 3000;
                    p.Open();
                    p.Write(data, 0, data.Length);
                    // Polls every 20 ms for up to about 5 seconds until the output buffer empties,
                    // so the port is not disposed while bytes are still queued.
                    for (int i = 0; p.BytesToWrite > 0 && i < 5000; i += 20) Thread.Sleep(20);
                }
            }
            catch (Exception ex)
            {
                // Open errors, write timeouts (3000 ms) and any other exception are all rewrapped
                // with the port name and the original message.
                throw new IOException("端口不可用(" + _port + ")：请检查打印机电源与串口连接（" + ex.Message + "）");
            }
        }

        void SendRaw(byte[] data)
        {
            // A share mode of 0 asks for exclusive access, so opening fails while another handle
            // holds the device.
            IntPtr h = CreateFile(@"\\.\" + _port, GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (h == INVALID_HANDLE_VALUE)
                throw new IOException("端口不可用(" + _port + ")：请检查打印机电源与连接（设备管理器→端口）");
            try
            {
                IntPtr p = Marshal.AllocHGlobal(data.Length);
                try
                {
                    Marshal.Copy(data, 0, p, data.Length);
                    int w;
                    // A short write counts as a failure just like a false return; the buffer is
                    // freed and then the handle is closed in the finally blocks.
                    if (!WriteFile(h, p, data.Length, out w, IntPtr.Zero) || w != data.Length)
                        throw new IOException("端口写入失败(" + _port + ")");
                }
                finally { Marshal.FreeHGlobal(p); }
            }
            finally { CloseHandle(h); }
        }

        static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        const uint GENERIC_WRITE = 0x40000000;
        const uint OPEN_EXISTING = 3;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool WriteFile(IntPtr handle, IntPtr buffer, int bytesToWrite, out int bytesWritten, IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr handle);
    }
}
