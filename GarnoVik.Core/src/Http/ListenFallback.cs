/*
 * Registers a local listener with a one-step host fallback. The configured host is tried first,
 * then the other of loopback or wildcard, and the caller learns whether it ended up on loopback
 * only. When both fail and either failure is a port conflict, that exception is rethrown with its
 * original stack, so port-shifting callers such as PortGuard.StartWithFallback can move on. Any
 * other pair of failures becomes an error that carries URL reservation commands.
 */
using System;
using System.Runtime.ExceptionServices;

namespace GarnoVik.Core.Http
{
    // 本机服务监听的回退绑定。
    // 先按配置的 host 绑定；失败则换另一个候选（127.0.0.1 ↔ +）再试；
    // 都失败时：任一失败属于"端口被占"则原样重抛，否则抛带授权命令提示的 InvalidOperationException。
    public static class ListenFallback
    {
        public const string LoopbackHost = "127.0.0.1";
        public const string WildcardHost = "+";

        // host：主候选；bind：真正执行监听注册的回调（抛异常表示该候选失败）
        // 返回 true 表示由其他候选回退到了 127.0.0.1（局域网 IP 直连不可用）
        public static bool Bind(string host, Action<string> bind)
        {
            if (bind == null) throw new ArgumentNullException("bind");

            bool loopback = LoopbackHost.Equals(host);
            string alt = loopback ? WildcardHost : LoopbackHost;

            Exception firstFailure;
            try
            {
                bind(host);
                return false;                  // 配置原值就成，不算回退
            }
            catch (Exception e)
            {
                firstFailure = e;
            }

            try
            {
                bind(alt);
                return !loopback;              // 回退到 127.0.0.1 才算回退
            }
            catch (Exception e2)
            {
                // The first failure is checked before the second, so its exception wins when both
                // are port conflicts.
                if (PortGuard.IsPortTaken(firstFailure)) ExceptionDispatchInfo.Capture(firstFailure).Throw();
                if (PortGuard.IsPortTaken(e2)) ExceptionDispatchInfo.Capture(e2).Throw();
                throw new InvalidOperationException(
                    "本地服务监听失败（" + host + " 与 " + alt + " 均不可用）：" + firstFailure.Message + " / " + e2.Message +
                    "。请以管理员身份执行授权命令后重试：\r\n" +
                    "netsh http add urlacl url=http://+:" + FoodNetPorts.Api + "/ user=Everyone\r\n" +
                    "netsh http add urlacl url=http://127.0.0.1:" + FoodNetPorts.Api + "/ user=Everyone\r\n" +
                    "（端口按实际区间 " + FoodNetPorts.Api + "~" + FoodNetPorts.ApiEnd + " 逐个执行，完成后重启软件；或在设置中更换端口）",
                    firstFailure);
            }
        }
    }

    // 监听端口的请求被其他程序应答时抛出，调用方换下一个端口重试。
    public sealed class PortHijackedException : Exception
    {
        public int Port { get; private set; }
        /// <summary>
        /// PortGuard.IsPortTaken counts this as a port conflict, so the port search moves on.
        /// </summary>
        public PortHijackedException(int port)
            : base("本机端口 " + port + " 的请求已被其他程序应答（非云雀餐饮服务），自动换端口重试。")
        {
            Port = port;
        }
    }
}
