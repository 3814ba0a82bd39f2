// Stand-in for the async-await plugin that lets Unity scripts await: PatchClient awaits
// WaitForSeconds and a Process.
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine;

public static class Awaiters
{
    public static TaskAwaiter GetAwaiter(this WaitForSeconds instruction)
    {
        return Task.Delay(TimeSpan.FromSeconds(instruction.seconds)).GetAwaiter();
    }

    // Completes when the process exits, at once when it has already exited.
    public static TaskAwaiter GetAwaiter(this Process process)
    {
        return process.WaitForExitAsync().GetAwaiter();
    }
}
