/*
 * Stands in for Il2CppInterop's object base, whose TryCast the mod uses on the game's objects, and
 * for the Il2CppSystem types that the game's API hands out: Guid and the generic List.
 */
namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>Base of every object that crosses from the game; TryCast is a checked cast.</summary>
    public abstract class Il2CppObjectBase
    {
        public T TryCast<T>() where T : Il2CppObjectBase
        {
            return this as T;
        }
    }
}

namespace Il2CppSystem
{
    public readonly struct Guid
    {
        private readonly System.Guid _value;

        private Guid(System.Guid value)
        {
            _value = value;
        }

        public static Guid NewGuid()
        {
            return new Guid(System.Guid.NewGuid());
        }

        public override string ToString()
        {
            return _value.ToString();
        }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
    }
}
