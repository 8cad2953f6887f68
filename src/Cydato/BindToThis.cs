using System;

namespace Cydato {
    /// <summary>
    /// The SerializationBinder is used to specify an assembly for
    /// BinaryFormatter to use to resolve all types.  
    /// It will always resolve them all to the same assembly.
    /// </summary>
    sealed class BindToThis : System.Runtime.Serialization.SerializationBinder {
        static string thisAssembly;
        public static BindToThis Instance;

        static BindToThis() {
            Instance = new BindToThis();
            thisAssembly = System.Reflection.Assembly.GetExecutingAssembly().FullName;
        }

        // Resolve all types to this Assembly, regardless of what was passed in 
        public override Type BindToType( string assemblyName, string typeName ) {
            // The assembly name in the stream is ignored. Types resolve only by name against this
            // assembly, and GetType returns null when the name is not found there.
            Type typeToDeserialize = Type.GetType(typeName + ", " + thisAssembly );
            return typeToDeserialize;
        }
    }
}
