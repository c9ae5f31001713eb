/*
 * Runs the SDK from a console host with two instances. The first Init gets an org id containing a
 * '-', which StringUtils.validateOrgId rejects because it allows only letters and digits. The
 * second instance carries a callback and starts DoProfile.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using EvbeZo;

/// <summary>
/// The host's part: profiles this machine against the fingerprint server at localhost.
/// </summary>
class Example
{
    static void Main()
    {
        var refused = new EvbeZoMobile();
        Console.WriteLine("Init for org id \"demo-1\": " + refused.Init(new Config("demo-1", "localhost")));

        var done = new ManualResetEvent(false);
        var config = new Config("demo1", "localhost", callBack: (sessionID, status) =>
        {
            Console.WriteLine("CallBack for session " + sessionID + ": " + status);
            done.Set();
        });
        var sdk = new EvbeZoMobile();
        Console.WriteLine("Init for org id \"demo1\": " + sdk.Init(config));
        Console.WriteLine("DoProfile: " + sdk.DoProfile("example-session-1", new List<string> { "customer 42", "checkout" }));
        // This waits with no timeout, so Main ends only after the callback has run.
        done.WaitOne();
    }
}
