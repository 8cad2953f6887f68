/*
 * A serializable star-map background sprite that keeps a texture, a position, a depth and a scale,
 * and saves the texture only by name so it can be looked up again after loading. Overlaps tests a
 * proposed placement against this item in small-square units shrunk by depth. DepthComparer orders
 * items from deepest to shallowest.
 */
namespace Armada2526.Campaign
{
    using System;
    using System.Drawing;
    using System.Runtime.Serialization;
    using Armada2526.CampaignUI;
    using Armada2526.CoreTypes;
    using Cydato;

    [Serializable]
    class StarMapBackgroundItem : IDeserializationCallback
    {
        private float         _depth;
        private SPos                _pos;
        /// <summary>
        /// The texture object is not serialized; OnDeserialization rebuilds it from
        /// _textureElementName, so the name must always be set together with the texture.
        /// </summary>
        [NonSerialized]
        private TextureElement      _textureElement;
        private string              _textureElementName;

        public StarMapBackgroundItem(
            TextureElement te,
            SPos pos,
            float d,
            float scale)
        {
            this._textureElement = te;
            this._textureElementName = te.Name;
            this._pos = pos;
            this._depth = d;
            this.Scale = scale;
        }

        public float Depth
        {
            get { return this._depth; }
        }

        public SPos Pos
        {
            get { return this._pos; }
        }


        public TextureElement TextureElement
        {
            get { return this._textureElement; }
        }

        public string TextureElementName
        {
            get { return this._textureElementName; }
        }

        public bool IsDust
        {
            get { return this.TextureElement.UserInfo.Contains("Dust"); }
        }

        public float Scale
        {
            get;
            private set;
        }

        public bool Overlaps(
            TextureElement te,
            SPos pos,
            float d,
            float scale)
        {
            // Only width and height are converted from pixels to small-square units; the X and Y
            // positions are used as given.
            RectangleF rect1 = new RectangleF(
                (float)pos.X,
                (float)pos.Y,
                te.Width * scale,
                te.Height * scale);

            // For example, a 256-pixel-wide texture at scale 0.5 with a 32-pixel square width
            // spans 4 squares, and 2 after dividing by a depth of 2.
            rect1.Width /= StarMapViewer.SmallSquareSize.Width;
            rect1.Height /= StarMapViewer.SmallSquareSize.Height;

            RectangleF rect2 = new RectangleF(
                (float)this.Pos.X,
                (float)this.Pos.Y,
                this.TextureElement.Width * this.Scale,
                this.TextureElement.Height * this.Scale);

            rect2.Width /= StarMapViewer.SmallSquareSize.Width;
            rect2.Height /= StarMapViewer.SmallSquareSize.Height;

            // Because we want this background to really stack deep,
            // reduce their presence dramatically by depth.
            
            rect1.Width  /= d;
            rect1.Height /= d;

            // Depths above 1 shrink the rectangle and depths below 1 enlarge it, so deeper items
            // need less room and can be packed more closely.
            rect2.Width  /= this.Depth;
            rect2.Height /= this.Depth;

            // RectangleF.IntersectsWith uses strict comparisons, so rectangles that only touch at
            // an edge do not count as overlapping.
            return rect1.IntersectsWith(rect2);
        }

        public static int DepthComparer(
            StarMapBackgroundItem s1,
            StarMapBackgroundItem s2)
        {
            // Sorting with this comparison puts larger depths first. Equal depths return 0, and
            // List.Sort is not stable, so items at the same depth may change order.
            if (s1.Depth > s2.Depth)
                return -1;

            if (s1.Depth < s2.Depth)
                return 1;

            return 0;
        }

        public void OnDeserialization(Object sender)
        {
            // Runs once the whole object graph is deserialized. The texture is looked up by its
            // saved name, and the assert reports a localized message plus that name if no texture
            // is found.
            this._textureElement = Armada.imageManager.GetTextureElement(this.TextureElementName);
            System.Diagnostics.Trace.Assert(
                this._textureElement != null,
                StringDB.LOC[844] + this._textureElementName);

            // A scale of zero is replaced by 0.5, so an item never comes out of loading with a
            // zero scale.
            if(this.Scale == 0)
                this.Scale = 0.5f;
        }
    }
}
