using System;
using System.Collections.Generic;
using System.Drawing;
using Armada2526.D3DGraphics;

namespace Cydato
{
    class TextureElement
    {
        string _name;
        int _x;
        int _y;
        int _width;
        int _height;
        float _u;
        float _v;
        float _uSize;
        float _vSize;
        TextureElementSet _elementSet;

        // user assigned, for TextureSequence 
        int _frameCount;
        float _frameRate;
        string _userInfo;

        public TextureElement(string name, int x, int y, int w, int h, int frames, float fr, string info)
        {
            _name = name;
            _x = x;
            _y = y;
            _width = w;
            _height = h;
            _frameCount = frames;
            _frameRate = fr;
            _userInfo = info;
        }

        // called once when all TextureElements are inited, and set to their _texElementSet, to scale all TextureElements
        // appropriately based on the underlying texture's dimensions.
        public void SetUV(int w, int h, int jumpRows)
        {
            // Pixel to normalized conversion. Example: x=128, w=512 gives U=0.25; width 64 gives
            // USize=0.125.
            U = (float)_x / (float)w;
            USize = (float)_width / (float)w;
            V = (float)_y / (float)h;
            VSize = (float)_height / (float)h;
            // Vertical distance between animation rows, in V units. Example: height 64 on a 512
            // texture with JumpRows 2 gives 0.125 * 2 = 0.25.
            rowStep = VSize * jumpRows;
        }
        public string Name
        {
            get { return _name; }
            protected set { _name = value; } 
        }

        public int X
        {
            get { return _x; }
            protected set { _x = value; }
        }

        public int Y
        {
            get { return _y; }
            protected set { _y = value; }
        }

        public int Width
        {
            get { return _width; }
            protected set { _width = value; }
        }

        public int Height
        {
            get { return _height; }
            protected set { _height = value; }
        }

        public float U
        {
            get { return _u; }
            protected set { _u = value; }
        }

        public float V
        {
            get { return _v; }
            protected set { _v = value; }
        }

        public float USize
        {
            get { return _uSize; }
            protected set { _uSize = value; }
        }

        public float VSize
        {
            get { return _vSize; }
            protected set { _vSize = value; }
        }

        public RectangleF UVRect
        {
            get { return new RectangleF(_u, _v, _uSize, _vSize); }
        }

        public TextureElementSet ElementSet
        {
            get { return _elementSet; }
            set { _elementSet = value; }
        }

        public TextureRef Texture
        {
            // Valid only after the element has been added to a set; before that ElementSet is
            // null.
            get { return _elementSet.TextureRef; }
        }

        public string TextureName
        {
            get { return _elementSet.GetDefaultTextureName(); }
        }

        public int FrameCount { get { return _frameCount; } }
        public float FrameRate { get { return _frameRate; } }

        // One TextureElement can provide the UVs for multiple frames in same texture.
        // Different TextureSequences can point to the same TextureElement and provide different frame counts
        // and frame rates.
        // The underlying texture could contain two animations--one @ 15fps the other @ 30fps. Two
        // TextureSequences can be define with 15fps and 30fps respectively.
        public string UserInfo { get { return _userInfo; } }

        float rowStep;
        // TE sheet should have rectangles of equal sizes, at least within a row. 
        public PointF GetFrameUV(int frame)
        {
            PointF TEUV = new PointF(U, V);
            // Stride used to wrap back to the row start: the whole number of elements that fit
            // across the texture times USize. Example: USize 0.3 gives Floor(3.33)=3, so 0.9 is
            // subtracted per wrap.
            float epsilon = (float)Math.Floor(1.0f / USize) * USize;
            TEUV.X += (USize * frame);
            // account for overflow into next row
            while (TEUV.X + USize > 1.00001)
            {
                TEUV.X -= epsilon;
                TEUV.Y += rowStep;
            }
            return TEUV;
        }

        public RectangleF GetFrameUVRect(int frame)
        {
            PointF TE = GetFrameUV(frame);
            return new RectangleF(TE.X, TE.Y, _uSize, _vSize);
        }
    }

    class TextureElementSet
    {
        string _name;
        TextureRef _textureRef;
        string _textureName;
        List<TextureElement> _elements = new List<TextureElement>();

        List<Pair<string, string>> altTextureSets; // lang to texture name

        public TextureElementSet(string name, string texName)
        {
            _name = name;
            _textureName = texName;
            // Default of 1 makes the row step equal to one element's height.
            JumpRows = 1;
        }

        /// <summary>
        /// Sets the back-reference so Texture and TextureName resolve through this set.
        /// </summary>
        public void Add(TextureElement te)
        {
            _elements.Add(te);
            te.ElementSet = this;
        }

        // Like Sprite per-element UVs, these are set once, and not transformed for rotation, etc.
        public void SetElementUVs()
        {
            // TextureRef must already be loaded; the top mip level gives the pixel size the
            // element coordinates were authored against.
            var desc = TextureRef.Texture.GetLevelDescription(0);
            int w = desc.Width;
            int h = desc.Height;
            foreach (TextureElement te in _elements)
            {
                // uv one-time fix-up: scales uv coordinates from pixels to percent.
                te.SetUV(w, h, JumpRows);
            }
        }

        internal void AddLanguageSpecificTexture(string file, string lang)
        {
            // An empty or null language replaces the default texture rather than adding a variant.
            if (string.IsNullOrEmpty(lang))
            {
                _textureName = file;
                return;
            }

            if (altTextureSets == null)
            {
                altTextureSets = new List<Pair<string, string>>();
            }

            altTextureSets.Add(new Pair<string, string>(lang, file));
        }

        internal string GetDefaultTextureName()
        {
            return _textureName;
        }

        internal string GetTextureName(string lang)
        {
            if (altTextureSets == null)
            {
                return _textureName;
            }

            // The first entry added for a language wins; unknown languages fall back to the
            // default texture.
            Pair<string, string> p = altTextureSets.Find(x=>x.first == lang);
            if (p != null)
            {
                return p.second;
            }

            return _textureName;
        }

        internal TextureElement GetTextureElement(string name)
        {
            return Elements.Find(x=>x.Name == name);
        }

        public string Name { get { return _name; } }
        public TextureRef TextureRef { get { return _textureRef; } set { _textureRef = value; } }
        public string LoadTime { get; set; }
        public List<TextureElement> Elements { get { return _elements; } }
        public int JumpRows { get; set; }
    }

    class TEAnimationController
    {
        float accTime;
        float timePerFrame;

        // does NOT track time itself.  Some TextureElements have an FPS, an fps of zero is assumed
        // for TextureElements with no FPS, or by direct client setting.
        public TEAnimationController(TextureElement te)
        {
            FrameRate = te.FrameRate;
            FrameCount = te.FrameCount;
            CurrentFrame = 0;
            // A zero rate is stored as zero time per frame, which Update treats as advance on
            // every call rather than dividing by zero.
            timePerFrame = (FrameRate == 0) ? 0 : (1.0f / FrameRate);
        }

        // returns true if current frame changes.
        public bool Update(float time)
        {
            if (timePerFrame == 0)
            {
                // every update produces a new frame 
                CurrentFrame = ++CurrentFrame % FrameCount;
                return true;
            }

            accTime += time;
            // Only one frame advances per call even when more than one frame's time has built up;
            // the remainder stays in accTime and is consumed on later calls.
            if (accTime > timePerFrame)
            {
                CurrentFrame =  ++CurrentFrame % FrameCount;
                accTime -= timePerFrame;
                return true;
            }
            return false;
        }

        public float FrameRate { get; set; }
        public int FrameCount { get; set; }
         
        public int CurrentFrame { get; set; }
    }
}
