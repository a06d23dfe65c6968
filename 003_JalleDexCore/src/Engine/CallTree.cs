using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace JalleDex.Core.Engine
{
    /// <summary>Walks method bodies' IL for the methods they call, within the walked assemblies.</summary>
    public static class CallTree
    {
        private static readonly Dictionary<short, OpCode> Codes = typeof(OpCodes)
            .GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(field => field.GetValue(null))
            .OfType<OpCode>()
            .ToDictionary(code => code.Value);

        /// <summary>
        /// The methods reached from <paramref name="roots"/>, breadth first, at most <paramref name="most"/>;
        /// a call into an assembly outside <paramref name="walked"/> is not followed.
        /// </summary>
        public static IReadOnlyList<MethodBase> Reachable(
            IEnumerable<MethodBase> roots, IReadOnlyCollection<Assembly> walked, int most, bool includeRoots)
        {
            var inside = new HashSet<Assembly>(walked);
            var seen = new HashSet<MethodBase>();
            var found = new List<MethodBase>();
            var queue = new Queue<MethodBase>();
            foreach (var root in roots)
                if (seen.Add(root))
                {
                    queue.Enqueue(root);
                    if (includeRoots && found.Count < most) found.Add(root);
                }

            while (queue.Count > 0 && found.Count < most)
            {
                foreach (var callee in Callees(queue.Dequeue()))
                {
                    if (!inside.Contains(callee.Module.Assembly) || !seen.Add(callee))
                        continue;
                    found.Add(callee);
                    queue.Enqueue(callee);
                    if (found.Count >= most) break;
                }
            }
            return found;
        }

        private static IEnumerable<MethodBase> Callees(MethodBase method)
        {
            byte[]? il;
            try { il = method.GetMethodBody()?.GetILAsByteArray(); }
            catch (Exception exn) when (exn is InvalidOperationException || exn is NotSupportedException || exn is TypeLoadException) { il = null; }
            if (il == null) yield break;

            var typeArgs = method.DeclaringType?.IsGenericType == true ? method.DeclaringType.GetGenericArguments() : null;
            var methodArgs = method is MethodInfo && method.IsGenericMethod ? method.GetGenericArguments() : null;
            int at = 0;
            while (at < il.Length)
            {
                short value = il[at++];
                if (value == 0xFE && at < il.Length) value = (short)(0xFE00 | il[at++]);
                if (!Codes.TryGetValue(value, out var code)) yield break;

                int size = OperandSize(code.OperandType, il, at);
                if (code.OperandType == OperandType.InlineMethod && at + 4 <= il.Length)
                {
                    MethodBase? callee = null;
                    try { callee = method.Module.ResolveMethod(BitConverter.ToInt32(il, at), typeArgs, methodArgs); }
                    catch (Exception exn) when (exn is ArgumentException || exn is TypeLoadException || exn is MissingMethodException
                                                || exn is System.IO.FileNotFoundException || exn is BadImageFormatException) { }
                    if (callee != null) yield return callee;
                }
                at += size;
            }
        }

        private static int OperandSize(OperandType type, byte[] il, int at) => type switch
        {
            OperandType.InlineNone => 0,
            OperandType.ShortInlineBrTarget or OperandType.ShortInlineI or OperandType.ShortInlineVar => 1,
            OperandType.InlineVar => 2,
            OperandType.InlineI8 or OperandType.InlineR => 8,
            OperandType.InlineSwitch => at + 4 <= il.Length ? (int)Math.Min(il.Length, 4 + 4L * (uint)BitConverter.ToInt32(il, at)) : il.Length,
            _ => 4,
        };
    }
}
