// Plays the engine's part for the SDK: runs the load methods, puts a FaceModuleManager on a GameObject
// and runs frames until each callback of FaceModuleCallbackAdapter arrives.
// No argument: the mock module. One argument: a serial port name (a real module, behind the licence check).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Evtebex.SIM1.Face.Core;
using Evtebex.SIM1.Face.Models;
using Evtebex.SIM1.Face.Protocol;
using Evtebex.SIM1.Face.Transport;
using UnityEngine;

EngineLoop.RunLoadMethods();
FaceModuleManager manager = new GameObject("FaceModule").AddComponent<FaceModuleManager>();
var face = new FaceModuleCallbackAdapter(manager);

bool arrived = args.Length == 0
    ? Run<string>("transport", (ok, error) => face.ConfigureTransport(new MockFaceModuleTransport(), () => ok("mock module"), error))
    : Run<string>("transport", (ok, error) => face.Configure(false, args[0], 115200, () => ok("serial port " + args[0]), error));
arrived &= Run<string>("open", (ok, error) => face.Open(() => ok("opened"), error));
arrived &= Run<string>("ready", (ok, error) => face.WaitReady(3000, () => ok("module ready"), error));
arrived &= Run<string>("version", face.GetVersion);
arrived &= Run<FaceEnrollResult>("enroll", (ok, error) => face.Enroll(false, "Alice", FaceDirection.Middle, 10, ok, error),
    r => $"{r.ResultCode}, user {r.UserId}");
arrived &= Run<List<FaceUserInfo>>("users", face.GetAllUserInfos,
    users => string.Join(", ", users.Select(u => $"{u.UserId} {u.UserName}{(u.IsAdmin ? " (admin)" : "")}")));
arrived &= Run<FaceVerifyResult>("verify", (ok, error) => face.Verify(5, ok, error),
    r => $"{r.ResultCode}, user {r.UserId} {r.UserName}");
arrived &= Run<string>("close", (ok, error) => face.Close(() => ok("closed"), error));
return arrived ? 0 : 1;

// Runs frames until the call's success or error callback arrives; false when none came within ten seconds.
static bool Run<T>(string step, Action<Action<T>, Action<string>> call, Func<T, string> show = null)
{
    bool done = false;
    call(result => { Console.WriteLine($"{step}: {(show == null ? result.ToString() : show(result))}"); done = true; },
        message => { Console.WriteLine($"{step} failed: {message}"); done = true; });
    for (int frame = 0; !done && frame < 1000; frame++)
    {
        EngineLoop.RunFrame();
        Thread.Sleep(10);
    }

    if (!done)
        Console.WriteLine($"{step}: no answer");
    return done;
}
