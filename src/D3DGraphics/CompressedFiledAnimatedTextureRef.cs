/*
 * Streams an animation from a deflate-compressed file into a dynamic Direct3D texture, one frame
 * per GetNextFrame call. Each record is a 128-byte header followed by one frame of texel data,
 * sized from the texture dimensions and format, and only the data after the header is copied to
 * the surface. When a full record can't be read, the stream restarts from the file's start, so the
 * animation loops. Create opens the file (reading it fully into memory when loadAll is set) and
 * builds the texture. DisposeResource releases the texture and closes both streams, so Create must
 * run again before further use.
 */
using System;

using System.IO.Compression;

using SlimDX;
using SlimDX.Direct3D9;

using System.IO;
using System.Drawing;
using D3D = SlimDX.Direct3D9;

namespace Armada2526.D3DGraphics
{
    class CompressedFiledAnimatedTextureRef : AnimatedTextureRef
    {
        /// <summary>
        /// Bytes at the start of every frame record that are read but never copied to the surface.
        /// </summary>
        private const int headerSize = 128;

        private Format textureFormat;
        private Size size;
        private Stream fs;
        private int frameSize;
        private byte[] frameBuffer;
        private D3D.Texture thisTexture;
        private D3D.Surface thisSurface;
        private DeflateStream compStream;
        private float bitsPerTexel;
        private bool loadAll;
        private string fileName;

        public CompressedFiledAnimatedTextureRef(string name, Size sz, Format fmt, bool all)
            : base()
        {
            size = sz;
            textureFormat = fmt;
            fileName = name;
            loadAll = all;

            switch (fmt)
            {
                case Format.Dxt1:
                    // The values are bytes per texel: DXT1 packs a 4x4 block into 8 bytes, and
                    // DXT2/DXT3 into 16.
                    bitsPerTexel = 0.5f;
                    break;
                case Format.Dxt2:
                case Format.Dxt3:
                    bitsPerTexel = 1f;
                    break;
                case Format.A8B8G8R8:
                    bitsPerTexel = 4f;
                    break;
                case Format.R8G8B8:
                    bitsPerTexel = 3f;
                    break;
                default:
                    throw new InvalidDataException("Unknown texture format " + fmt);
            }

            // Example: a 256x256 DXT1 texture gives 256*256*0.5 = 32768 bytes, so each record is
            // 32896 bytes with its header.
            frameSize = (int)(size.Width * size.Height * bitsPerTexel);

            frameBuffer = new byte[frameSize + headerSize];
            // Starts at -1 so that Create skips uploading the empty buffer and the constructor's
            // first GetNextFrame leaves the counter at 0.
            CurrentFrame = -1;
            Create();
            GetNextFrame();
        }

        public override void GetNextFrame()
        {
            if (Texture != null)
            {
                int bytesRead = ReadFrame();
                // A short read marks the end of the data. A new DeflateStream over the rewound
                // file restarts at the first frame, and CurrentFrame goes back to -1 so the
                // increment below makes it 0.
                if (bytesRead != (frameSize + headerSize))
                {
                    CurrentFrame = -1;
                    fs.Seek(0, SeekOrigin.Begin);
                    compStream = new DeflateStream(fs, CompressionMode.Decompress, true);
                    ReadFrame();
                }

                int dataOffset = headerSize;
                // The frame's bytes are copied as one block from the start of the locked data.
                DataRectangle data = thisSurface.LockRectangle(LockFlags.Discard);
                data.Data.Write(frameBuffer, dataOffset, frameSize);
                thisSurface.UnlockRectangle();
            }
            CurrentFrame++;
        }

        private int ReadFrame()
        {
            int total = 0;
            while (total < frameSize + headerSize)
            {
                // A deflate Read may return fewer bytes than asked, so the loop continues until
                // the record is full or the stream ends.
                int n = compStream.Read(frameBuffer, total, frameSize + headerSize - total);
                if (n <= 0)
                    break;
                total += n;
            }
            return total;
        }

        public override Resource Resource
        {
            get { return Texture; }
        }

        #region IDisposable Members

        public override void Create()
        {
            if (loadAll)
            {
                // With loadAll the whole file is read into memory. Otherwise the file stays open
                // for streaming until DisposeResource.
                byte[] b = File.ReadAllBytes(fileName);
                fs = new MemoryStream(b);
            }
            else
            {
                fs = File.OpenRead(fileName);
            }
            // leaveOpen is true, so closing compStream does not close fs, and DisposeResource
            // closes each one.
            compStream = new DeflateStream(fs, CompressionMode.Decompress, true);

            // One mip level with dynamic usage in the default pool, which allows the Discard locks
            // used for every upload.
            thisTexture = new D3D.Texture(Armada.GraphicsDevice, size.Width, size.Height, 1,
            Usage.Dynamic, textureFormat, Pool.Default);

            Texture = thisTexture;
            thisSurface = thisTexture.GetSurfaceLevel(0);

            // When Create runs again after a frame has been read, the last decoded frame is
            // re-uploaded, while the reopened stream restarts at the file's first record.
            if (Texture != null && CurrentFrame != -1)
            {
                DataRectangle data = thisSurface.LockRectangle(LockFlags.Discard);
                data.Data.Write(frameBuffer, headerSize, frameSize);
                thisSurface.UnlockRectangle();
            }
        }

        public override void DisposeResource()
        {
            if (thisSurface != null)
                thisSurface.Dispose();
            if (Texture != null)
                Texture.Dispose();
            Texture = null;
            compStream.Close();
            fs.Close();
        }

        #endregion
    }
}
