/*
 * Starts three adapter calls while inCall is set and asserts that none of their callbacks ran
 * during the calls. It then runs frames and checks that every callback ran on the test's own
 * thread, in the order the calls were made.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Evtebex.SIM1.Face.Models;
using Evtebex.SIM1.Face.Protocol;
using Xunit;

namespace Evtebex.SIM1.Face.Tests
{
    public class CallbackDeliveryTests
    {
        [Fact]
        public void SuccessErrorAndProgressCallbacks_RunOnTheFrameThread_NeverInsideTheCall()
        {
            using var host = new FaceHost();
            int frameThread = Thread.CurrentThread.ManagedThreadId;
            bool inCall = false;
            var calls = new List<string>();
            Action<string> record = name =>
            {
                Assert.False(inCall, name + " ran inside the caller's call");
                Assert.Equal(frameThread, Thread.CurrentThread.ManagedThreadId);
                calls.Add(name);
            };

            inCall = true;
            host.Face.DisableEncryption(() => record("success"), error => record("wrong"));
            // A three-byte key is expected to end in the error callback, not in the reply
            // callback.
            host.Face.SetDebugEncryptionKey(new byte[3], reply => record("wrong"), error => record("error"));
            host.Face.EnrollWithPhoto(new byte[300], BioType.NormalPhoto, "Ann", true,
                result => record("enrolled"), error => record("wrong"), (sent, total) => record("progress"));
            inCall = false;
            Assert.Empty(calls);

            FaceHost.RunFramesUntil(() => calls.Contains("enrolled"));
            // The 300-byte photo is expected to produce exactly two progress reports before the
            // enrolled result.
            Assert.Equal(new[] { "success", "error", "progress", "progress", "enrolled" }, calls);
        }
    }
}
