// Stand-in for tolua#'s LuaTable and LuaFunction: references into the Lua registry.
using System;
using KeraLua;

namespace LuaInterface
{
    public abstract class LuaBaseRef : IDisposable
    {
        protected readonly LuaState _State;
        private int _Reference;

        protected LuaBaseRef(LuaState state, int reference)
        {
            _State = state;
            _Reference = reference;
        }

        internal void Push()
        {
            _State.L.RawGetInteger(LuaRegistry.Index, _Reference);
        }

        public LuaState GetLuaState()
        {
            return _State;
        }

        public void Dispose()
        {
            if (_Reference != 0 && !_State.IsDisposed)
            {
                _State.L.Unref(LuaRegistry.Index, _Reference);
            }
            _Reference = 0;
        }
    }

    public class LuaTable : LuaBaseRef
    {
        public LuaTable(LuaState state, int reference) : base(state, reference)
        {
        }

        public object this[string key]
        {
            get
            {
                Push();
                _State.L.GetField(-1, key);
                return Pop();
            }
            set
            {
                Push();
                ToLua.Push(_State, value);
                _State.L.SetField(-2, key);
                _State.L.Pop(1);
            }
        }

        public object this[int index]
        {
            get
            {
                Push();
                _State.L.GetInteger(-1, index);
                return Pop();
            }
            set
            {
                Push();
                ToLua.Push(_State, value);
                _State.L.SetInteger(-2, index);
                _State.L.Pop(1);
            }
        }

        public int Length
        {
            get
            {
                Push();
                int length = _State.L.RawLen(-1);
                _State.L.Pop(1);
                return length;
            }
        }

        /// <summary>The function stored under name, or null when there is none.</summary>
        public LuaFunction GetLuaFunction(string name)
        {
            Push();
            LuaType type = _State.L.GetField(-1, name);
            if (type != LuaType.Function)
            {
                _State.L.Pop(2);
                return null;
            }
            var function = new LuaFunction(_State, _State.L.Ref(LuaRegistry.Index));
            _State.L.Pop(1);
            return function;
        }

        private object Pop()
        {
            object value = ToLua.ToVarObject(_State, -1);
            _State.L.Pop(2);
            return value;
        }
    }

    public class LuaFunction : LuaBaseRef
    {
        public LuaFunction(LuaState state, int reference) : base(state, reference)
        {
        }

        /// <summary>Calls the function protected; a Lua error becomes a LuaException.</summary>
        public object[] Call(params object[] args)
        {
            Lua L = _State.L;
            int top = L.GetTop();
            Push();
            foreach (object arg in args)
            {
                ToLua.Push(_State, arg);
            }
            _State.Check(L.PCall(args.Length, -1, 0));
            var results = new object[L.GetTop() - top];
            for (int i = 0; i < results.Length; i++)
            {
                results[i] = ToLua.ToVarObject(_State, top + 1 + i);
            }
            L.SetTop(top);
            return results;
        }
    }
}
