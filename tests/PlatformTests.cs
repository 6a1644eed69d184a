/*
 * Covers the platform bridge. Messages sent to a named GameObject reach the Lua table bound last.
 * The Java call wrappers dispatch by method name through AndroidJavaObject and AndroidJavaClass to
 * com.example.Bridge in int, string, double, void and string-array forms, and also read a static
 * field. Bridge keeps the results of void static calls in static fields, so the test can observe
 * them.
 */
using System.Linq;
using JalbeRix;
using UnityEngine;
using Xunit;

namespace com.example
{
    /// <summary>Stands for a Java class of the game's Android side.</summary>
    public class Bridge
    {
        /// <summary>
        /// Read back through GetStaticJavaObject, which gives an object whose Name is "current".
        /// </summary>
        public static readonly Bridge Current = new Bridge("current");
        /// <summary>
        /// These static fields are set by the void static calls and keep their values across tests.
        /// </summary>
        public static string Joined;
        public static string Pinged;
        private string _Name;

        public Bridge(string name)
        {
            _Name = name;
        }

        /// <summary>
        /// The instance results depend on _Name, so Rename and Clear change what Count, Name, Greet
        /// and Half return.
        /// </summary>
        public int Count() { return _Name.Length; }
        public int Twice(int value) { return value * 2; }
        public string Name() { return _Name; }
        public string Greet(string who) { return _Name + " greets " + who; }
        public double Half() { return _Name.Length / 2.0; }
        public double Scale(double value) { return value * 1.5; }
        public void Clear() { _Name = ""; }
        public void Rename(string name) { _Name = name; }
        public static int Version() { return 7; }
        public static int Add(int a, int b) { return a + b; }
        public static string Channel() { return "store"; }
        public static string Upper(string value) { return value.ToUpperInvariant(); }
        public static double Ratio() { return 0.5; }
        public static double Square(double value) { return value * value; }
        public static void Ping() { Pinged = "ping"; }
        public static void Mark(string value) { Pinged = value; }
        /// <summary>
        /// Takes java.lang.String values, so the wrapper's C# string array arrives converted; the
        /// elements are joined with "|".
        /// </summary>
        public static void Join(java.lang.String[] values) { Joined = string.Join("|", values.Select(v => v.ToString())); }
    }
}

public class PlatformTests
{
    [Fact]
    public void PlatformMessagesReachTheLastBoundTable()
    {
        using (var game = new TestGame("first = { OnPlatformMessage = function(self, m) add('first', m, self == first) end } second = { OnPlatformMessage = function(self, m) add('second', m, self == second) end }"))
        {
            // Binding again under the same object name replaces the table. Only the first message
            // reaches first and only the second reaches second, and the object is gone once the
            // game is disposed.
            GameLuaWrappers.BindPlatformHandler(game.Lua.GetTable("first"), "com.example.game");
            GameObject.Find("com.example.game").SendMessage("OnPlatformMessage", "login:ok");
            GameLuaWrappers.BindPlatformHandler(game.Lua.GetTable("second"), "com.example.game");
            GameObject.Find("com.example.game").SendMessage("OnPlatformMessage", "pay:cancel");
            Assert.Equal(new[] { "first,login:ok,true", "second,pay:cancel,true" }, game.Log());
        }
        Assert.Null(GameObject.Find("com.example.game"));
    }

    [Fact]
    public void JavaCallsReachTheStandInClass()
    {
        var bridge = new AndroidJavaObject("com.example.Bridge", "bridge");
        // "bridge" has 6 characters, so Count returns 6 and Half returns 6 / 2.0 = 3.0. Twice(4)
        // returns 8 and Scale(2.0) returns 2.0 x 1.5 = 3.0.
        Assert.Equal(6, GameLuaWrappers.CallJavaFuncInt(bridge, "Count"));
        Assert.Equal(8, GameLuaWrappers.CallJavaFuncInt(bridge, "Twice", 4));
        Assert.Equal("bridge", GameLuaWrappers.CallJavaFuncString(bridge, "Name"));
        Assert.Equal("bridge greets you", GameLuaWrappers.CallJavaFuncString(bridge, "Greet", "you"));
        Assert.Equal(3.0, GameLuaWrappers.CallJavaFuncdouble(bridge, "Half"));
        Assert.Equal(3.0, GameLuaWrappers.CallJavaFuncdouble(bridge, "Scale", 2.0));
        GameLuaWrappers.CallJavaFuncVoid(bridge, "Rename", "other");
        Assert.Equal("other", GameLuaWrappers.CallJavaFuncString(bridge, "Name"));
        // Clear empties the name, so Count then returns 0.
        GameLuaWrappers.CallJavaFuncVoid(bridge, "Clear");
        Assert.Equal(0, GameLuaWrappers.CallJavaFuncInt(bridge, "Count"));

        var bridgeClass = new AndroidJavaClass("com.example.Bridge");
        Assert.Equal(7, GameLuaWrappers.CallStaticJavaFuncInt(bridgeClass, "Version"));
        // Add(2, 3) returns 5 and Square(3.0) returns 9.0.
        Assert.Equal(5, GameLuaWrappers.CallStaticJavaFuncInt(bridgeClass, "Add", 2, 3));
        Assert.Equal("store", GameLuaWrappers.CallStaticJavaFuncString(bridgeClass, "Channel"));
        Assert.Equal("AB", GameLuaWrappers.CallStaticJavaFuncString(bridgeClass, "Upper", "ab"));
        Assert.Equal(0.5, GameLuaWrappers.CallStaticJavaFuncdouble(bridgeClass, "Ratio"));
        Assert.Equal(9.0, GameLuaWrappers.CallStaticJavaFuncdouble(bridgeClass, "Square", 3.0));
        GameLuaWrappers.CallStaticJavaFuncVoid(bridgeClass, "Ping");
        Assert.Equal("ping", com.example.Bridge.Pinged);
        GameLuaWrappers.CallStaticJavaFuncVoid(bridgeClass, "Mark", "marked");
        Assert.Equal("marked", com.example.Bridge.Pinged);
        GameLuaWrappers.CallStaticJavaFuncVoidStringList(bridgeClass, "Join", new[] { "a", "b", "c" });
        Assert.Equal("a|b|c", com.example.Bridge.Joined);

        AndroidJavaObject current = GameLuaWrappers.GetStaticJavaObject(bridgeClass, "Current");
        Assert.Equal("current", GameLuaWrappers.CallJavaFuncString(current, "Name"));
    }
}
