/*
 * Answers LAN discovery queries on a UDP port from a background thread. Start binds the socket,
 * builds both reply frames once and starts Loop. Loop answers each exact query text with the v1
 * frame and, when a machine code was given, the v2 frame, both sent to the query's source
 * endpoint. Dispose clears the running flag and closes the socket, which ends the blocked Receive.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace GarnoVik.Core.Http
{
    // -------------------------------------------------------------
    // 主机发现应答器
    //
    // 收到广播 QD-POS-WHOIS/1 后，回 `QD-POS-MASTER/1 8080` 这种一行文本；
    // 有机器码时再回一帧 `QD-POS-MASTER/2 8080 <机器码>`。
    // -------------------------------------------------------------
    public sealed class MasterResponder : IDisposable
    {
        private readonly UdpClient _udp;
        private readonly byte[] _replyV1;
        private readonly byte[] _replyV2;
        private readonly Thread _thread;
        private volatile bool _running;

        public const int DiscoverPort = FoodNetPorts.Discovery;
        public const string Query = "QD-POS-WHOIS/1";
        public const string ReplyPrefixV1 = "QD-POS-MASTER/1 ";
        public const string ReplyPrefixV2 = "QD-POS-MASTER/2 ";

        private MasterResponder(UdpClient udp, int apiPort, string machineCode)
        {
            _udp = udp;
            // Read back from the socket, so a discoverPort of 0 reports the port the system
            // actually assigned.
            BoundPort = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            // 应答尾巴带上本机机器码，客户端据此判定是否同一机器码
            _replyV1 = Encoding.UTF8.GetBytes(ReplyPrefixV1 + apiPort.ToString());
            // A null or whitespace machine code means only the v1 frame is ever sent.
            _replyV2 = string.IsNullOrWhiteSpace(machineCode)
                ? null
                : Encoding.UTF8.GetBytes(ReplyPrefixV2 + apiPort.ToString() + " " + machineCode.Trim());
            _thread = new Thread(Loop) { IsBackground = true, Name = "qd-master-responder" };
        }

        public int BoundPort { get; }

        public static MasterResponder Start(int apiPort, string machineCode)
        {
            return Start(apiPort, machineCode, DiscoverPort);
        }

        // 显式指定发现端口的重载
        public static MasterResponder Start(int apiPort, string machineCode, int discoverPort)
        {
            try
            {
                // Returns null on any failure, so callers must check the result before using or
                // disposing it.
                UdpClient udp = new UdpClient(discoverPort);
                MasterResponder r = new MasterResponder(udp, apiPort, machineCode);
                r._running = true;
                r._thread.Start();
                return r;
            }
            catch (Exception)
            {
                // 端口被占或不允许监听：静默放弃。
                return null;
            }
        }

        private void Loop()
        {
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            while (_running)
            {
                try
                {
                    byte[] data = _udp.Receive(ref remote);
                    string text = Encoding.UTF8.GetString(data).Trim();
                    // The query must match exactly after trimming; other packets get no reply.
                    if (!Query.Equals(text, StringComparison.Ordinal)) continue;
                    _udp.Send(_replyV1, _replyV1.Length, remote);
                    // 多应答一次带机器码的格式；旧客户端不识别，直接忽略这一帧
                    if (_replyV2 != null) _udp.Send(_replyV2, _replyV2.Length, remote);
                }
                catch (ObjectDisposedException) { break; }
                catch (Exception)
                {
                    // 别让一帧坏包把整个发现服务干掉
                    if (!_running) break;
                }
            }
        }

        public void Dispose()
        {
            // The flag is cleared before Close, so the exception that Close causes in Receive ends
            // the loop instead of retrying.
            _running = false;
            try { _udp.Close(); } catch (Exception) { }
        }
    }
}
