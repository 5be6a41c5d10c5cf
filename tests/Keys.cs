/*
 * Test helpers that reach into OpenTK's keyboard by reflection: they build a KeyboardDevice
 * through its nonpublic constructor, swap in a whole KeyboardState with the chosen keys down, and
 * read private fields by name. The assembly attribute runs the tests one at a time, since they
 * share GL windows, environment variables and standard input.
 */
using System;
using System.Reflection;
using OpenTK.Input;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Flight.Tests
{
    /// <summary>
    /// Holds keys on a keyboard device the way OpenTK does when the window gets key events.
    /// </summary>
    static class Keys
    {
        public static KeyboardDevice NewDevice()
        {
            return (KeyboardDevice)Activator.CreateInstance(typeof(KeyboardDevice), true);
        }

        public static void Hold(KeyboardDevice device, params Key[] keys)
        {
            // KeyboardState is a struct, so it is boxed once here; SetKeyState then changes this
            // one box, where passing the struct to Invoke would box a new copy each time and lose
            // the change.
            object state = new KeyboardState();
            MethodInfo setKeyState = typeof(KeyboardState).GetMethod("SetKeyState", BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (Key key in keys)
            {
                setKeyState.Invoke(state, new object[] { key, true });
            }
            // The device gets a fresh state, so any key that is not listed is released.
            typeof(KeyboardDevice).GetField("state", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(device, state);
        }

        public static T Field<T>(object owner, string name)
        {
            // GetField with these flags finds only instance fields of the runtime type, not
            // private fields of base classes; a name it cannot find gives null and a
            // NullReferenceException.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }
    }
}
