using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace Cydato {
    /// <summary>
    /// The SerializationBinder for game data that may come from another player (save games, maps, orders,
    /// games sent over the network or by mail): BinaryFormatter may build only the game's own types (the
    /// SlimDX values among them), plain values, the collections and comparers that the game's types hold,
    /// and the holders of the delegates that the game's types keep to their own methods.
    /// </summary>
    sealed class GameDataBinder : SerializationBinder {
        public static readonly GameDataBinder Instance = new GameDataBinder();
        static readonly Assembly gameAssembly = Assembly.GetExecutingAssembly();
        static readonly Type[] frameworkTypes = {
            typeof(string), typeof(decimal), typeof(DateTime), typeof(TimeSpan), typeof(Random),
            typeof(System.Collections.BitArray), typeof(System.Drawing.Rectangle), typeof(System.Drawing.Bitmap), typeof(System.Windows.Forms.TreeNode),
            typeof(Nullable<>), typeof(List<>), typeof(Dictionary<,>), typeof(KeyValuePair<,>), typeof(Stack<>) };
        static readonly string[] holderTypes = {
            "System.DelegateSerializationHolder", "System.DelegateSerializationHolder+DelegateEntry",
            "System.Reflection.MemberInfoSerializationHolder" };

        public override Type BindToType( string assemblyName, string typeName ) {
            Type t = Type.GetType(typeName + ", " + assemblyName, false);
            if (t == null || !Allowed(t))
                throw new SerializationException("Unexpected type in game data: " + typeName);
            return t;
        }

        static bool Allowed( Type t ) {
            if (t.IsArray)
                return Allowed(t.GetElementType());
            if (t.IsGenericType) {
                foreach (Type a in t.GetGenericArguments())
                    if (!Allowed(a))
                        return false;
                t = t.GetGenericTypeDefinition();
            }
            // a dictionary holds its key comparer: EqualityComparer<T>.Default is one of these
            bool equalityComparer = t.BaseType != null && t.BaseType.IsGenericType
                && t.BaseType.GetGenericTypeDefinition() == typeof(EqualityComparer<>);
            return t.Assembly == gameAssembly || t.IsPrimitive || t.IsEnum || equalityComparer
                || Array.IndexOf(frameworkTypes, t) >= 0
                || (t.Assembly == typeof(object).Assembly && Array.IndexOf(holderTypes, t.FullName) >= 0);
        }
    }
}
