/*
 * Wraps an ILGenerator so that IL for a dynamic method can be emitted with locals and labels named
 * by strings, and each call returns the helper so calls can be chained. Names live in two
 * dictionaries for the helper's lifetime, so one helper serves one generator. The guard test shows
 * the order of calls: it declares a local, lets an attribute emit a branch into the same helper,
 * then emits the body, marks the label and loads the local.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace IXNETRO.Library.BLL
{
    /// <summary>
    /// Emits IL through an ILGenerator with locals and labels reached by name. Each call returns
    /// the helper, so calls can be chained.
    /// </summary>
    public class ILHelper
    {
        private ILGenerator m_il;
        private Dictionary<string, LocalBuilder> m_locals = new Dictionary<string, LocalBuilder>();
        private Dictionary<string, Label> m_labels = new Dictionary<string, Label>();

        public ILHelper(ILGenerator il)
        {
            m_il = il;
        }

        private Label GetLabel(string label)
        {
            Label _return;
            // A label is defined the first time it is named, so a branch can refer to it before
            // MarkLabel places it, which a forward jump needs.
            if (!m_labels.TryGetValue(label, out _return))
            {
                _return = m_il.DefineLabel();
                m_labels.Add(label, _return);
            }
            return _return;
        }

        public ILHelper CreateLocalVar(string name, Type type, bool pinned)
        {
            // Dictionary.Add throws ArgumentException if the name is already declared.
            m_locals.Add(name, m_il.DeclareLocal(type, pinned));
            return this;
        }

        public ILHelper LoadVar(string name)
        {
            // A name that was never declared throws KeyNotFoundException here, at emit time.
            m_il.Emit(OpCodes.Ldloc, m_locals[name]);
            return this;
        }

        public ILHelper SetVar(string name)
        {
            m_il.Emit(OpCodes.Stloc, m_locals[name]);
            return this;
        }

        public ILHelper NewObject(Type type)
        {
            m_il.Emit(OpCodes.Newobj, type.GetConstructor(Type.EmptyTypes));
            return this;
        }

        public ILHelper InvokeMethod(MethodInfo method)
        {
            // A static method gets call. An instance method gets callvirt, which also checks the
            // instance for null.
            m_il.Emit(method.IsStatic ? OpCodes.Call : OpCodes.Callvirt, method);
            return this;
        }

        public ILHelper InvokeMethod(Type type, string name, BindingFlags bindingFlags)
        {
            // Type.GetMethod throws AmbiguousMatchException when the name matches more than one
            // overload.
            return InvokeMethod(type.GetMethod(name, bindingFlags));
        }

        /// <summary>
        /// Branches to the label when the value on the stack is true or not null.
        /// </summary>
        public ILHelper GotoIfNotNullOrTrue(string label)
        {
            m_il.Emit(OpCodes.Brtrue, GetLabel(label));
            return this;
        }

        public ILHelper MarkLabel(string label)
        {
            m_il.MarkLabel(GetLabel(label));
            return this;
        }
    }
}
