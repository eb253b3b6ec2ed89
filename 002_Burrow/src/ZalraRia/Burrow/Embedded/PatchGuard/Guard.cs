using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace ZalraRia.Burrow.Embedded.PatchGuard
{
    /// <summary>
    /// Keeps a failing step or patch of the plug-in from breaking the game: the failure is logged
    /// with its label and goes no further.
    /// </summary>
    public static class Guard
    {
        private static ManualLogSource log;
        private static Assembly guarded;

        /// <summary>
        /// Remembers the log, and gives every method <paramref name="harmony"/> has patched a
        /// finalizer that swallows what the <paramref name="assembly"/>'s code threw there. What the
        /// game's own code throws passes on unchanged.
        /// </summary>
        public static void Install(Harmony harmony, ManualLogSource logger, Assembly assembly)
        {
            log = logger;
            guarded = assembly;
            HarmonyMethod finalizer = new HarmonyMethod(typeof(Guard).GetMethod(nameof(Finalizer), BindingFlags.NonPublic | BindingFlags.Static));
            foreach (MethodBase original in harmony.GetPatchedMethods().ToList())
            {
                harmony.Patch(original, finalizer: finalizer);
            }
        }

        public static void Run(string label, Action step)
        {
            try
            {
                step();
            }
            catch (Exception exception)
            {
                Fail(label, exception);
            }
        }

        public static EventHandler Wrap(string label, EventHandler handler)
        {
            return (sender, args) => Run(label, () => handler(sender, args));
        }

        private static Exception Finalizer(Exception __exception, MethodBase __originalMethod)
        {
            if (__exception == null || !(new StackTrace(__exception).GetFrames() ?? new StackFrame[0]).Any(frame => frame.GetMethod()?.DeclaringType?.Assembly == guarded))
            {
                return __exception;
            }

            Fail(__originalMethod.DeclaringType?.Name + "." + __originalMethod.Name, __exception);
            return null;
        }

        private static void Fail(string label, Exception exception)
        {
            log?.LogError(label + " failed: " + exception);
        }
    }
}
