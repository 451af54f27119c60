// Stand-in for MonoMod.RuntimeDetour's Hook: nothing is patched; the stand-in game calls a hookable method through Hook.Call, which runs each hook with the previous chain as orig.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace MonoMod.RuntimeDetour
{
    public class Hook
    {
        private static readonly Dictionary<MethodBase, List<MethodInfo>> hooks = new Dictionary<MethodBase, List<MethodInfo>>();

        public Hook(MethodBase from, MethodInfo to)
        {
            if (!hooks.TryGetValue(from, out var list)) hooks[from] = list = new List<MethodInfo>();
            list.Add(to);
        }

        // Stand-in only: calls method on self with args; the last hook added runs outermost, as MonoMod's do.
        public static object Call(MethodInfo method, object self, params object[] args)
        {
            // A chain takes self followed by the method's arguments.
            Func<object[], object> chain = a => Invoke(method, a[0], a.Skip(1).ToArray());
            if (hooks.TryGetValue(method, out var list))
                foreach (var to in list)
                {
                    var inner = chain;
                    chain = a => Invoke(to, null, new object[] { Orig(to.GetParameters()[0].ParameterType, inner) }.Concat(a).ToArray());
                }
            return chain(new[] { self }.Concat(args).ToArray());
        }

        private static object Invoke(MethodInfo m, object target, object[] args)
        {
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        // Builds the orig delegate of the hook's own type: its first argument is self, the rest are the method's.
        private static Delegate Orig(Type delegateType, Func<object[], object> inner)
        {
            var invoke = delegateType.GetMethod("Invoke");
            var ps = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            Expression call = Expression.Invoke(Expression.Constant(inner),
                Expression.NewArrayInit(typeof(object), ps.Select(p => Expression.Convert(p, typeof(object)))));
            call = invoke.ReturnType == typeof(void) ? (Expression)call : Expression.Convert(call, invoke.ReturnType);
            return Expression.Lambda(delegateType, call, ps).Compile();
        }
    }
}
