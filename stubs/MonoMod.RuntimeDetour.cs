// Replacement for MonoMod.RuntimeDetour, handing on to Lib.Harmony. A hook's first parameter is orig, then the
// instance, then the method's arguments; calling the method runs the newest hook, whose orig runs the one before
// it, down to the method's own body.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour
{
    public class Hook
    {
        private readonly MethodBase method;
        private readonly Delegate hook;

        /// <summary>
        /// Only stores the hook: MonoMod's Hook applies itself when constructed by default, while
        /// here nothing changes until Apply.
        /// </summary>
        public Hook(MethodBase method, Delegate hook)
        {
            this.method = method;
            this.hook = hook;
        }

        public void Apply()
        {
            HookChains.Add(method, hook);
        }
    }

    internal static class HookChains
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour");
        private static readonly Dictionary<MethodBase, List<Delegate>> chains = new Dictionary<MethodBase, List<Delegate>>();
        private static readonly MethodInfo runMethod = typeof(HookChains).GetMethod(nameof(Run), BindingFlags.NonPublic | BindingFlags.Static);

        // Set while orig calls the method's own body through reflection, so that the prefix lets it run.
        [ThreadStatic]
        private static MethodBase passing;

        internal static void Add(MethodBase method, Delegate hook)
        {
            if (!chains.TryGetValue(method, out var chain))
            {
                chains[method] = chain = new List<Delegate>();
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(HookChains).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            chain.Add(hook);
        }

        internal static void Remove(MethodBase method, Delegate hook)
        {
            if (chains.TryGetValue(method, out var chain))
            {
                chain.Remove(hook);
            }
        }

        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            if (passing == __originalMethod)
            {
                passing = null;
                return true;
            }
            var chain = chains[__originalMethod].ToArray();
            Run(__originalMethod, chain, chain.Length - 1, new[] { __instance }.Concat(__args).ToArray());
            // Returning false skips the body and leaves any return value at its default, whereas
            // in MonoMod the outermost hook's return is the method's.
            return false;
        }

        // args holds the instance, then the method's arguments.
        private static void Run(MethodBase method, Delegate[] chain, int index, object[] args)
        {
            if (index < 0)
            {
                passing = method;
                method.Invoke(args[0], BindingFlags.DoNotWrapExceptions, null, args.Skip(1).ToArray(), null);
                return;
            }
            var hook = chain[index];
            var origType = hook.GetType().GetMethod("Invoke").GetParameters()[0].ParameterType;
            var parameters = origType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            var origArgs = Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object))));
            var orig = Expression.Lambda(origType, Expression.Call(runMethod, Expression.Constant(method, typeof(MethodBase)), Expression.Constant(chain), Expression.Constant(index - 1), origArgs), parameters).Compile();
            hook.Method.Invoke(hook.Target, BindingFlags.DoNotWrapExceptions, null, new object[] { orig }.Concat(args).ToArray(), null);
        }
    }
}

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        public static void Add(MethodBase method, Delegate hook)
        {
            HookChains.Add(method, hook);
        }

        public static void Remove(MethodBase method, Delegate hook)
        {
            HookChains.Remove(method, hook);
        }
    }
}
