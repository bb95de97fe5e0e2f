// Stand-in of ScriptHookVDotNet's native calls. Only the natives below act (their hashes are the ones
// the script names); every other native does nothing and returns the default.
using System;
using System.Globalization;
using System.Linq;
using GTA.Math;

namespace GTA.Native
{
    public enum Hash : ulong
    {
        BEGIN_TEXT_COMMAND_DISPLAY_TEXT = 0x25FBB336DF1804CB,
        ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME = 0x6C188BE134E074AA,
        END_TEXT_COMMAND_DISPLAY_TEXT = 0xCD015E5BB0D96A57,
        DO_SCREEN_FADE_OUT = 0x891B5B39AC6302AF,
        DO_SCREEN_FADE_IN = 0xD4E8E24955024033,
        IS_SCREEN_FADED_OUT = 0xB16FCE9DDC7BA182,
        TASK_GO_STRAIGHT_TO_COORD = 0xD76B57B44F1E6F8B,
        HAS_ANIM_DICT_LOADED = 0xD031A9162D01088C,
        HAS_COLLISION_LOADED_AROUND_ENTITY = 0xE9676F61BC0B3321,
        ATTACH_ENTITY_TO_ENTITY = 0x6B9BBD38AB0796DF
    }

    public sealed class InputArgument
    {
        private InputArgument(object value)
        {
            Value = value;
        }

        internal object Value { get; }

        public static implicit operator InputArgument(int value) => new InputArgument(value);

        public static implicit operator InputArgument(float value) => new InputArgument(value);

        public static implicit operator InputArgument(bool value) => new InputArgument(value);

        public static implicit operator InputArgument(string value) => new InputArgument(value);

        public static implicit operator InputArgument(Entity value) => new InputArgument(value);

        public static implicit operator InputArgument(Player value) => new InputArgument(value);

        /// <summary>
        /// An entity is passed either as itself or by its handle.
        /// </summary>
        internal Entity Entity => Value as Entity ?? Host.Objects.OfType<Entity>().FirstOrDefault(entity => Value is int handle && entity.Handle == handle);

        internal float Float => Convert.ToSingle(Value, CultureInfo.InvariantCulture);
    }

    public static class Function
    {
        private static string text;

        public static void Call(Hash hash, params InputArgument[] arguments)
        {
            Invoke(hash, arguments);
        }

        public static T Call<T>(Hash hash, params InputArgument[] arguments)
        {
            object result = Invoke(hash, arguments);
            return result == null ? default(T) : (T)result;
        }

        private static object Invoke(Hash hash, InputArgument[] arguments)
        {
            switch (hash)
            {
                case Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT:
                    text = string.Empty;
                    break;
                case Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME:
                    text += arguments[0].Value;
                    break;
                case Hash.END_TEXT_COMMAND_DISPLAY_TEXT:
                    Host.Draw("text: " + text);
                    break;
                case Hash.DO_SCREEN_FADE_OUT:
                    Host.FadedOut = true;
                    break;
                case Hash.DO_SCREEN_FADE_IN:
                    Host.FadedOut = false;
                    break;
                case Hash.IS_SCREEN_FADED_OUT:
                    return Host.FadedOut;
                case Hash.TASK_GO_STRAIGHT_TO_COORD:
                    Entity walker = arguments[0].Entity;
                    if (walker != null)
                    {
                        // The walker is put at the target coordinates at once, unlike the game,
                        // where the task makes the ped walk there over time.
                        walker.Position = new Vector3(arguments[1].Float, arguments[2].Float, arguments[3].Float);
                    }
                    break;
                case Hash.HAS_ANIM_DICT_LOADED:
                case Hash.HAS_COLLISION_LOADED_AROUND_ENTITY:
                    // Both answer true at once, with nothing requested, where the game reports
                    // true only after the dictionary or the collision has loaded.
                    return true;
                case Hash.ATTACH_ENTITY_TO_ENTITY:
                    Entity attached = arguments[0].Entity;
                    if (attached != null)
                    {
                        // Only the parent is recorded: the bone, offsets and rotation in the later
                        // arguments are ignored, and the attached entity's position is not moved.
                        attached.AttachedTo = arguments[1].Entity;
                    }
                    break;
            }
            return null;
        }
    }
}
