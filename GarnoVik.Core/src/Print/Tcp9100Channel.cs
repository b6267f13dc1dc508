/*
 * Sends raw bytes to a network printer over TCP, opening a new connection for every Send and
 * closing it after the whole buffer is written. Connecting waits on BeginConnect's handle, so an
 * unreachable address fails after the given timeout. Socket errors are rethrown as IOException
 * carrying the address. Probe makes the same kind of connection with a fixed 1.5-second wait and
 * returns a message instead of throwing.
 */
using System;
using System.IO;
using System.Net.Sockets;

namespace GarnoVik.Core.Print
{
    /// <summary>
    /// TCP 9100 直连打印机通道（raw 端口）。每次发送新建连接、整体写 1 包后关闭。
    /// </summary>
    public sealed class Tcp9100Channel : IPrinterChannel
    {
        private readonly string _ip; private readonly int _port; private readonly int _timeoutMs;

        public Tcp9100Channel(string ip, int port = 9100, int timeoutMs = 3000)
        {
            // A port or timeout of zero or below falls back to 9100 and 3000 ms. For example, (ip,
            // 0, -1) targets ip:9100 with a 3-second limit.
            _ip = ip; _port = port > 0 ? port : 9100; _timeoutMs = timeoutMs > 0 ? timeoutMs : 3000;
        }

        /// <summary>端口探测（「测试连接」按钮）：只做连接，不发数据。返回 null = 通，
        /// 否则是失败原因（如「连接超时」「连接失败」）。</summary>
        public static string Probe(string ip, int port)
        {
            if (string.IsNullOrEmpty(ip) || ip.Trim().Length == 0) return "IP 地址为空";
            int p = port > 0 ? port : 9100;
            try
            {
                using (TcpClient cli = new TcpClient())
                {
                    IAsyncResult ar = cli.BeginConnect(ip.Trim(), p, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(1.5))) return "连接超时（" + ip.Trim() + ":" + p.ToString() + "）";
                    cli.EndConnect(ar);
                    return null;
                }
            }
            catch (SocketException se) { return "连接失败（" + ip.Trim() + ":" + p.ToString() + "）：" + se.Message; }
        }

        public void Send(byte[] data)
        {
            try
            {
                using (TcpClient cli = new TcpClient())
                {
                    IAsyncResult ar = cli.BeginConnect(_ip, _port, null, null);
                    // On timeout the using block disposes the client, which drops the pending
                    // connect attempt.
                    if (!ar.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(_timeoutMs)))
                        throw new IOException("打印机连接超时(" + _ip + ":" + _port + ")");
                    cli.EndConnect(ar);
                    using (NetworkStream s = cli.GetStream())
                    {
                        s.WriteTimeout = _timeoutMs;
                        s.Write(data, 0, data.Length);
                        s.Flush();
                    }
                }
            }
            catch (SocketException se) { throw new IOException("打印机连接失败(" + _ip + ":" + _port + ")：" + se.Message); }
        }
    }
}
