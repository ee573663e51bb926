using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Evtebex.SIM1.Face.Core;
using Evtebex.SIM1.Face.Transport;
using UnityEngine;
using Xunit;

// The SDK keeps static state (dispatcher, licence): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evtebex.SIM1.Face.Tests
{
    /// <summary>
    /// Joins the SDK as the example does: load methods, a FaceModuleManager on a GameObject wrapped in
    /// FaceModuleCallbackAdapter, and frames run until a callback arrives.
    /// </summary>
    public sealed class FaceHost : IDisposable
    {
        public readonly MockFaceModuleTransport Mock = new MockFaceModuleTransport();
        public readonly FaceModuleManager Manager;
        public readonly FaceModuleCallbackAdapter Face;
        private readonly GameObject m_gameObject = new GameObject("FaceModule");

        /// <summary>The engine's load step, before any test, as a player runs it before the first scene.</summary>
        [ModuleInitializer]
        internal static void RunLoadMethods()
        {
            EngineLoop.RunLoadMethods();
        }

        public FaceHost(bool openMock = true)
        {
            // No synchronization context, as in the example's console program.
            SynchronizationContext.SetSynchronizationContext(null);
            Manager = m_gameObject.AddComponent<FaceModuleManager>();
            Face = new FaceModuleCallbackAdapter(Manager);
            if (openMock)
            {
                Call((ok, error) => Face.ConfigureTransport(Mock, ok, error));
                Call(Face.Open);
            }
        }

        public T Call<T>(Action<Action<T>, Action<string>> call)
        {
            (T result, string error) = Outcome(call);
            Assert.True(error == null, error);
            return result;
        }

        public void Call(Action<Action, Action<string>> call) => Call<bool>((ok, error) => call(() => ok(true), error));

        public string Error<T>(Action<Action<T>, Action<string>> call)
        {
            (T result, string error) = Outcome(call);
            Assert.True(error != null, "expected an error, got " + result);
            return error;
        }

        public string Error(Action<Action, Action<string>> call) => Error<bool>((ok, error) => call(() => ok(true), error));

        private static (T, string) Outcome<T>(Action<Action<T>, Action<string>> call)
        {
            bool done = false;
            T result = default;
            string error = null;
            call(value => { result = value; done = true; }, message => { error = message; done = true; });
            RunFramesUntil(() => done);
            return (result, error);
        }

        public static void RunFramesUntil(Func<bool> done)
        {
            for (int frame = 0; !done(); frame++)
            {
                Assert.True(frame < 2000, "no callback within 2000 frames");
                EngineLoop.RunFrame();
                Thread.Sleep(5);
            }
        }

        /// <summary>Starts a call as game code under Unity's main-thread context does: its awaits resume in a later frame.</summary>
        public static Task<T> StartInGameContext<T>(Func<Task<T>> call)
        {
            SynchronizationContext.SetSynchronizationContext(new NextFrameContext());
            try
            {
                return call();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(null);
            }
        }

        private sealed class NextFrameContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback callback, object state) => FaceModuleMainThreadDispatcher.Post(() => callback(state));
        }

        public void Dispose()
        {
            Mock.Close();
            UnityEngine.Object.Destroy(m_gameObject);
        }
    }
}
