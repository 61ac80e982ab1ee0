// Stand-in for MonoMod.RuntimeDetour, handed on to Harmony: a hooked method runs its hook instead, which gets an
// orig delegate that runs the method as it was. Instance methods returning void only.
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
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour");
        internal static readonly Dictionary<MethodBase, Hook> applied = new Dictionary<MethodBase, Hook>();
        [ThreadStatic]
        private static bool callingOriginal;

        private readonly MethodBase from;
        private Delegate orig;

        /// <summary>
        /// MonoMod's Hook applies itself in its constructor by default; this stub only stores the
        /// method and the target, so Apply must be called, as HookEndpointManager.Add does.
        /// </summary>
        public Hook(MethodBase from, Delegate to)
        {
            this.from = from;
            Target = to;
        }

        internal Delegate Target { get; }

        public void Apply()
        {
            Action<object[]> callOriginal = delegate (object[] args)
            {
                callingOriginal = true;
                from.Invoke(args[0], args.Skip(1).ToArray());
            };
            Type origType = Target.Method.GetParameters()[0].ParameterType;
            ParameterExpression[] parameters = origType.GetMethod("Invoke").GetParameters().Select(parameter => Expression.Parameter(parameter.ParameterType)).ToArray();
            Expression arguments = Expression.NewArrayInit(typeof(object), parameters.Select(parameter => Expression.Convert(parameter, typeof(object))));
            orig = Expression.Lambda(origType, Expression.Invoke(Expression.Constant(callOriginal), arguments), parameters).Compile();
            applied[from] = this;
            harmony.Patch(from, new HarmonyMethod(typeof(Hook).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic)));
        }

        internal void Undo()
        {
            applied.Remove(from);
            harmony.Unpatch(from, HarmonyPatchType.Prefix, harmony.Id);
        }

        private static bool Prefix(object __instance, object[] __args, MethodBase __originalMethod)
        {
            if (callingOriginal)
            {
                callingOriginal = false;
                return true;
            }
            Hook hook = applied[__originalMethod];
            hook.Target.DynamicInvoke(new object[] { hook.orig, __instance }.Concat(__args).ToArray());
            return false;
        }
    }
}

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        public static void Add(MethodBase method, Delegate hookDelegate)
        {
            new Hook(method, hookDelegate).Apply();
        }

        public static void Remove(MethodBase method, Delegate hookDelegate)
        {
            if (Hook.applied.TryGetValue(method, out Hook hook) && hook.Target.Equals(hookDelegate))
            {
                hook.Undo();
            }
        }
    }
}
