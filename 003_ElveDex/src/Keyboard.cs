/*
 * Tracks the pressed state of each key in a static map shared by the whole process; SetKey records
 * a state, and IsKeyDown reports false for keys never set.
 */
using System.Collections.Generic;
using System.Windows.Input;

namespace ElveDex
{
    public class Keyboard
    {
        static Dictionary<Key, bool> keys = new Dictionary<Key, bool>();

        public static void SetKey(Key code, bool isDown)
        {
            if (keys.ContainsKey(code))
                keys[code] = isDown;
            else keys.Add(code, isDown);
        }

        public static bool IsKeyDown(Key code)
        {
            if (keys.ContainsKey(code))
                return keys[code];
            return false;
        }
    }
}
