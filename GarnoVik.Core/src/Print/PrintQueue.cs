/*
 * Runs print jobs one at a time on one background thread, so Enqueue returns at once. Enqueue and
 * Pump share the job queue, the worker reference and the busy flag under one lock. Enqueue starts
 * a worker only when none is running. The worker clears its own reference under that same lock
 * once it finds the queue empty, so a later Enqueue starts a fresh thread. WaitIdle polls the
 * queue count and the busy flag.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace GarnoVik.Core.Print
{
    /// <summary>
    /// 打印任务队列（出口保护）。
    ///
    /// 本队列只接受 fire-and-forget：业务/UI 调 Enqueue 后立即返回，
    /// 不等打印真的发出去，由后台线程逐条执行，任务异常直接吞掉。
    /// </summary>
    public static class PrintQueue
    {
        private static readonly object Gate = new object();
        private static readonly Queue<Action> Jobs = new Queue<Action>();
        private static Thread _worker;
        private static bool _busy;

        /// <summary>投送到队列。永远不阻塞调用方；任务异常只会 swallow。</summary>
        public static void Enqueue(Action job)
        {
            if (job == null) return;
            lock (Gate)
            {
                Jobs.Enqueue(job);
                if (_worker == null)
                {
                    _worker = new Thread(Pump) { IsBackground = true, Name = "qd-print-queue" };
                    _worker.Start();
                }
            }
        }

        /// <summary>等待队列里已经 Enqueue 的任务都跑完（每 10ms 检查一次），
        /// 超时前空闲返回 true，否则返回最终检查结果。</summary>
        public static bool WaitIdle(int timeoutMs = 5000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < end)
            {
                lock (Gate) { if (Jobs.Count == 0 && !_busy) return true; }
                Thread.Sleep(10);
            }
            lock (Gate) { return Jobs.Count == 0 && !_busy; }
        }

        private static void Pump()
        {
            for (;;)
            {
                Action job;
                lock (Gate)
                {
                    if (Jobs.Count == 0) { _worker = null; break; }
                    job = Jobs.Dequeue();
                    // Set while the lock is still held, so WaitIdle never sees an empty queue
                    // while a job is between dequeue and run.
                    _busy = true;
                }
                try { job(); } catch (Exception) { }
                finally { lock (Gate) { _busy = false; } }
            }
        }
    }
}
