/*
 * Queues callbacks from any thread and runs them in Update on the Unity main thread, hosted on one
 * persistent GameObject. Post enqueues under a lock, and PostOrRun runs the action immediately
 * when already on the main thread. The host object is created only from the main thread, first
 * before the first scene loads. The main thread ID captured there decides which path each call
 * takes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace Evtebex.SIM1.Face.Core
{
    /// <summary>
    /// 将串口线程和异步回调切回 Unity 主线程。
    /// </summary>
    public sealed class FaceModuleMainThreadDispatcher : MonoBehaviour
    {
        /// <summary>
        /// Shared by every caller, guarded by m_gate, and drained in FIFO order.
        /// </summary>
        private static readonly Queue<Action> m_pendingActions = new Queue<Action>();
        private static readonly object m_gate = new object();

        private static FaceModuleMainThreadDispatcher m_instance;
        private static int m_mainThreadId;

        public static FaceModuleMainThreadDispatcher Instance
        {
            get
            {
                EnsureExists();
                return m_instance;
            }
        }

        public static bool IsMainThread
        {
            // Until an ID is captured this returns false, so PostOrRun queues instead of running
            // inline.
            get { return m_mainThreadId != 0 && Thread.CurrentThread.ManagedThreadId == m_mainThreadId; }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void InitializeOnLoad()
        {
            m_mainThreadId = Thread.CurrentThread.ManagedThreadId;
            EnsureExists();
        }

        public static void Post(Action action)
        {
            if (action == null)
            {
                return;
            }

            // Only the main thread may create the host, so worker threads just enqueue, and their
            // actions wait until an instance's Update drains them.
            if (IsMainThread)
            {
                EnsureExists();
            }

            lock (m_gate)
            {
                m_pendingActions.Enqueue(action);
            }
        }

        public static void PostOrRun(Action action)
        {
            if (action == null)
            {
                return;
            }

            if (IsMainThread)
            {
                EnsureExists();
                action();
            }
            else
            {
                Post(action);
            }
        }

        public static void EnsureExists()
        {
            if (m_instance != null)
            {
                return;
            }

            // A worker-thread call returns without creating anything, so Instance can return null
            // there.
            if (!IsMainThread)
            {
                return;
            }

            GameObject go = new GameObject("FaceModuleMainThreadDispatcher");
            DontDestroyOnLoad(go);
            m_instance = go.AddComponent<FaceModuleMainThreadDispatcher>();
        }

        private void Awake()
        {
            // A second dispatcher destroys its own object, leaving one instance to drain the
            // queue.
            if (m_instance != null && m_instance != this)
            {
                Destroy(gameObject);
                return;
            }

            m_instance = this;
            m_mainThreadId = Thread.CurrentThread.ManagedThreadId;
            DontDestroyOnLoad(gameObject);
        }

        private void Update()
        {
            while (true)
            {
                Action action = null;

                // Each action is dequeued under the lock but invoked outside it, so callbacks can
                // Post again without deadlock. Actions added during the drain run in the same
                // frame.
                lock (m_gate)
                {
                    if (m_pendingActions.Count == 0)
                    {
                        return;
                    }

                    action = m_pendingActions.Dequeue();
                }

                try
                {
                    action?.Invoke();
                }
                catch (Exception ex)
                {
                    // The exception is logged and the loop continues, so one failing callback does
                    // not drop the rest.
                    FaceModuleLogger.Error("主线程回调执行失败：" + ex.Message);
                }
            }
        }
    }
}
