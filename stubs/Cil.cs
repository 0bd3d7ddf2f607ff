// Stand-in for the host's IL runtime and the IL cursor library: a hooked game method keeps its
// body as a short listing of Mono.Cecil instructions whose operands are reflection members (or a
// delegate), run by a tiny stack evaluator; manipulators edit the listing through an ILCursor.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mono.Cecil.Cil;

namespace MonoMod.Cil
{
    public enum MoveType { Before, AfterLabel, After }

    public class ILContext
    {
        public delegate void Manipulator(ILContext il);
        public List<Instruction> Instrs { get; }
        internal ILContext(List<Instruction> instrs) { Instrs = instrs; }
    }

    public class ILCursor
    {
        private readonly ILContext context;
        public int Index { get; set; }
        public Instruction Next => Index < context.Instrs.Count ? context.Instrs[Index] : null;

        public ILCursor(ILContext context) { this.context = context; }

        /// <summary>
        /// AfterLabel is treated like Before here; MonoMod's AfterLabel also makes labels that
        /// point at the matched instruction point at instructions inserted there.
        /// </summary>
        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            List<Instruction> list = context.Instrs;
            for (int i = Index; i + predicates.Length <= list.Count; i++)
            {
                if (predicates.Select((p, k) => p(list[i + k])).All(m => m))
                {
                    Index = moveType == MoveType.After ? i + predicates.Length : i;
                    return true;
                }
            }
            return false;
        }

        public bool TryGotoNext(params Func<Instruction, bool>[] predicates) => TryGotoNext(MoveType.Before, predicates);

        public ILCursor GotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            if (!TryGotoNext(moveType, predicates)) { throw new KeyNotFoundException("ILCursor: no match for the pattern"); }
            return this;
        }

        public ILCursor GotoNext(params Func<Instruction, bool>[] predicates) => GotoNext(MoveType.Before, predicates);

        private ILCursor Insert(OpCode opCode, object operand)
        {
            Instruction instr = Instruction.Create(OpCodes.Nop);
            instr.OpCode = opCode;
            instr.Operand = operand;
            context.Instrs.Insert(Index++, instr);
            return this;
        }

        public ILCursor Emit(OpCode opCode) => Insert(opCode, null);

        /// <summary>A call to the delegate itself: its parameters are taken from the stack, its result pushed.</summary>
        public int EmitDelegate<T>(T cb) where T : Delegate
        {
            // The delegate itself becomes the operand of one call instruction, which Run invokes,
            // instead of the real IL MonoMod emits to reach the delegate's method.
            Insert(OpCodes.Call, cb);
            return Index - 1;
        }

        public void RemoveRange(int num) => context.Instrs.RemoveRange(Index, num);
    }

    public static class ILPatternMatchingExt
    {
        private static bool Is(this Instruction i, params OpCode[] codes) => codes.Any(c => i.OpCode == c);

        /// <summary>
        /// Ldarg_2 and Ldarg_3 never match here, unlike MonoMod's MatchLdarg, which also accepts
        /// those short forms.
        /// </summary>
        public static bool MatchLdarg(this Instruction i, int value) =>
            (value == 0 && i.Is(OpCodes.Ldarg_0)) || (value == 1 && i.Is(OpCodes.Ldarg_1)) || (i.Is(OpCodes.Ldarg, OpCodes.Ldarg_S) && Equals(i.Operand, value));

        public static bool MatchStloc(this Instruction i, out int value)
        {
            OpCode[] fixedCodes = { OpCodes.Stloc_0, OpCodes.Stloc_1, OpCodes.Stloc_2, OpCodes.Stloc_3 };
            value = Array.FindIndex(fixedCodes, c => i.OpCode == c);
            if (value < 0 && i.Is(OpCodes.Stloc, OpCodes.Stloc_S) && i.Operand is int n) { value = n; }
            return value >= 0;
        }

        private static bool Member(Instruction i, Type type, string name) =>
            i.Operand is MemberInfo m && m.DeclaringType == type && m.Name == name;

        public static bool MatchCall<T>(this Instruction i, string name) => i.Is(OpCodes.Call) && Member(i, typeof(T), name);
        public static bool MatchCallOrCallvirt<T>(this Instruction i, string name) => i.MatchCallOrCallvirt(typeof(T), name);
        public static bool MatchCallOrCallvirt(this Instruction i, Type type, string name) => i.Is(OpCodes.Call, OpCodes.Callvirt) && Member(i, type, name);
        public static bool MatchLdfld<T>(this Instruction i, string name) => i.Is(OpCodes.Ldfld) && Member(i, typeof(T), name);
        public static bool MatchLdflda<T>(this Instruction i, string name) => i.Is(OpCodes.Ldflda) && Member(i, typeof(T), name);
    }

    /// <summary>
    /// A game method body: the original listing, the manipulators added through its IL event, and
    /// the listing they produced. Adding runs the manipulator on a copy, kept only if it did not
    /// throw; removing rebuilds the listing from the original with the remaining manipulators.
    /// </summary>
    public class ILMethod
    {
        private readonly List<Instruction> original;
        private readonly List<ILContext.Manipulator> manipulators = new List<ILContext.Manipulator>();
        private List<Instruction> current;

        public ILMethod(params Instruction[] body)
        {
            original = body.ToList();
            current = original.ToList();
        }

        public static Instruction I(OpCode opCode, object operand = null)
        {
            Instruction instr = Instruction.Create(OpCodes.Nop);
            instr.OpCode = opCode;
            instr.Operand = operand;
            return instr;
        }

        public static MethodInfo M(Type type, string name) => type.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        public static FieldInfo F(Type type, string name) => type.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

        public void Add(ILContext.Manipulator manipulator)
        {
            if (Apply(current, manipulator)) { manipulators.Add(manipulator); }
        }

        public void Remove(ILContext.Manipulator manipulator)
        {
            int at = manipulators.LastIndexOf(manipulator);
            if (at < 0) { return; }
            manipulators.RemoveAt(at);
            current = original.ToList();
            foreach (ILContext.Manipulator m in manipulators) { Apply(current, m); }
        }

        private bool Apply(List<Instruction> target, ILContext.Manipulator manipulator)
        {
            List<Instruction> copy = target.ToList();
            // A throwing manipulator is logged and dropped here, while MonoMod's IL hooks let the
            // exception propagate to the code that adds the hook.
            try { manipulator(new ILContext(copy)); }
            catch (Exception e) { UnityEngine.Debug.LogError("IL manipulator failed: " + e.Message); return false; }
            target.Clear();
            target.AddRange(copy);
            return true;
        }

        private static object Arg(object value, Type type) =>
            type == typeof(bool) && value is int n ? n != 0 : value;

        private static object Push(object value) => value is bool b ? (b ? 1 : 0) : value;

        /// <summary>Runs the listing with args[0] as the instance.</summary>
        public object Run(params object[] args)
        {
            List<Instruction> code = current;
            Stack<object> stack = new Stack<object>();
            object[] locals = new object[4];
            for (int pc = 0; pc < code.Count; pc++)
            {
                Instruction i = code[pc];
                string op = i.OpCode.Code.ToString();
                if (op.StartsWith("Ldarg_")) { stack.Push(Push(args[op[6] - '0'])); }
                else if (op.StartsWith("Ldloc_")) { stack.Push(locals[op[6] - '0']); }
                else if (op.StartsWith("Stloc_")) { locals[op[6] - '0'] = stack.Pop(); }
                else if (op.StartsWith("Ldc_I4_") && op.Length == 8 && char.IsDigit(op[7])) { stack.Push(op[7] - '0'); }
                else
                {
                    switch (op)
                    {
                        case "Nop": break;
                        case "Ldc_I4": stack.Push((int)i.Operand); break;
                        case "Dup": stack.Push(stack.Peek()); break;
                        case "Or": stack.Push(Convert.ToInt32(stack.Pop()) | Convert.ToInt32(stack.Pop())); break;
                        case "And": stack.Push(Convert.ToInt32(stack.Pop()) & Convert.ToInt32(stack.Pop())); break;
                        case "Cgt": { double b = Convert.ToDouble(stack.Pop()), a = Convert.ToDouble(stack.Pop()); stack.Push(a > b ? 1 : 0); break; }
                        case "Ldfld": case "Ldflda": stack.Push(Push(((FieldInfo)i.Operand).GetValue(stack.Pop()))); break;
                        case "Ldsfld": stack.Push(Push(((FieldInfo)i.Operand).GetValue(null))); break;
                        case "Stfld":
                            {
                                FieldInfo f = (FieldInfo)i.Operand;
                                object value = stack.Pop();
                                f.SetValue(stack.Pop(), Arg(value, f.FieldType));
                                break;
                            }
                        case "Call": case "Callvirt":
                            {
                                MethodInfo m = i.Operand is Delegate d ? d.GetType().GetMethod("Invoke") : (MethodInfo)i.Operand;
                                ParameterInfo[] ps = m.GetParameters();
                                object[] values = new object[ps.Length];
                                for (int k = ps.Length - 1; k >= 0; k--) { values[k] = Arg(stack.Pop(), ps[k].ParameterType); }
                                object result;
                                try { result = i.Operand is Delegate del ? del.DynamicInvoke(values) : m.Invoke(m.IsStatic ? null : stack.Pop(), values); }
                                catch (TargetInvocationException e) { throw e.InnerException; }
                                if (m.ReturnType != typeof(void)) { stack.Push(Push(result)); }
                                break;
                            }
                        case "Br": pc = code.IndexOf((Instruction)i.Operand) - 1; break;
                        case "Brfalse": if (Convert.ToInt32(stack.Pop()) == 0) { pc = code.IndexOf((Instruction)i.Operand) - 1; } break;
                        case "Brtrue": if (Convert.ToInt32(stack.Pop()) != 0) { pc = code.IndexOf((Instruction)i.Operand) - 1; } break;
                        case "Ret": return stack.Count > 0 ? stack.Pop() : null;
                        // Opcodes outside this list throw here, while the runtime runs any valid
                        // IL.
                        default: throw new InvalidProgramException("Evaluator: unsupported opcode " + op);
                    }
                }
            }
            return null;
        }
    }
}
