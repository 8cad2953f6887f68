using System;
using System.Collections.Generic;

namespace Armada2526.D3DGraphics
{
    /// <summary>
    /// A collection of named textures, each of which can have 1 or more texture types and usages.
    /// For example, all the different textures for the Garamon building are in a building texture set.
    /// </summary>
    class TextureSet
    {
        #region Internal members
        /// <summary>
        /// Kept in insertion order, which decides which entry the lookups return first.
        /// </summary>
        private List<Texture> _textures = new List<Texture>();
        #endregion

        #region Public members
        /// <summary>
        /// Texture container.
        /// </summary>
        public class Texture
        {
            private string _filename;
            private string _use;
            private string _type;

            /// <summary>
            /// Add texture with name to set, with texture type for object type
            /// </summary>
            /// <param name="name">Name of file.</param>
            /// <param name="type">Type of texture, e.g. DIFFUSE</param>
            /// <param name="use">Use for this texture, e.g. BUILDING</param>
            public Texture(string name, string type, string use, string special)
            {
                _filename = name;
                _type = type;
                _use = use;
                // Special has a private setter, so like the other fields it is fixed once the
                // texture is built.
                Special = special;
            }

            /// <summary>
            /// texture filename
            /// </summary>
            public string FileName { get { return _filename; } }
            
            /// <summary>
            /// texture usage name
            /// </summary>
            public string Use { get { return _use; } }

            /// <summary>
            /// texture type name
            /// </summary>
            public string Type { get { return _type; } }

            public string Special { get; private set;  }
        }

        /// <summary>
        /// Create texture set
        /// </summary>
        public TextureSet()
        {
        }

        /// <summary>
        /// all textures in this set
        /// </summary>
        public List<Texture> Textures { get { return _textures; } }

        /// <summary>
        /// add texture to set
        /// </summary>
        /// <param name="name">filename of texture</param>
        /// <param name="type">texture type name</param>
        /// <param name="use">texture usage name</param>
        public void Add(string name, string type, string use, string special)
        {
            // Duplicates are not rejected; a second entry with the same type and use can only be
            // reached through GetSpecialTextureNameFor.
            Textures.Add(new Texture(name, type, use, special));
        }

        /// <summary>
        /// find texture for type, of particular use
        /// </summary>
        /// <param name="type">texture type required</param>
        /// <param name="use">objects use required</param>
        /// <returns></returns>
        public string GetTextureNameFor(string type, string use)
        {
            // Linear scan in insertion order: when several textures share the same type and use,
            // the first one added wins, whatever its Special value.
            foreach (Texture tex in Textures)
            {
                if (tex.Use == use && tex.Type == type)
                {
                    return tex.FileName;
                }
            }

            // Null means no texture matches both type and use; callers must check before loading a
            // file.
            return null;
        }

        /// <summary>
        /// find texture for type, of particular use, including functiuon
        /// </summary>
        /// <param name="type">texture type required</param>
        /// <param name="use">objects use required</param>
        /// <param name="special">special function required</param>
        /// <returns>texture file name</returns>
        public string GetSpecialTextureNameFor(string type, string use, string special)
        {
            // Unlike GetTextureNameFor, Special must also match, so a texture added with a null
            // special is only found when null is passed here.
            foreach (Texture tex in Textures)
            {
                // String == compares by value and ordinal, so matching is case-sensitive and
                // "diffuse" will not find "DIFFUSE".
                if (tex.Use == use && tex.Type == type && tex.Special == special)
                {
                    return tex.FileName;
                }
            }

            return null;
        }
        #endregion
    }
}
